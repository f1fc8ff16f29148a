namespace CamEye.Core.Detection;

/// <summary>Names the dominant plain colour of a BGR24 crop by voting each pixel into a colour bin (HSV).</summary>
public static class ColorClassifier
{
    public static readonly IReadOnlyList<string> Names =
        ["black", "white", "gray", "red", "orange", "yellow", "green", "blue", "purple", "brown"];

    /// <summary>The most frequent colour name; <paramref name="share"/> is the fraction of pixels that carry it.</summary>
    public static string ClassifyBgr(byte[] bgr, int width, int height, out float share)
    {
        var votes = new int[Names.Count];
        int pixels = Math.Min(width * height, bgr.Length / 3);
        for (int i = 0; i < pixels; i++)
            votes[Classify(bgr[i * 3 + 2], bgr[i * 3 + 1], bgr[i * 3])]++;
        int best = 0;
        for (int c = 1; c < votes.Length; c++) if (votes[c] > votes[best]) best = c;
        share = pixels == 0 ? 0f : votes[best] / (float)pixels;
        return Names[best];
    }

    /// <summary>Index into <see cref="Names"/> for one RGB pixel.</summary>
    private static int Classify(int r, int g, int b)
    {
        int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        float v = max / 255f, s = max == 0 ? 0f : (max - min) / (float)max;
        if (v < 0.2f) return 0;                       // black
        if (s < 0.2f) return v > 0.8f ? 1 : 2;        // white : gray
        float h = max == r ? 60f * (g - b) / (max - min)
                : max == g ? 60f * (b - r) / (max - min) + 120f
                : 60f * (r - g) / (max - min) + 240f;
        if (h < 0) h += 360f;
        if (h >= 10f && h < 45f && v < 0.6f) return 9;  // brown: dark orange/red-orange
        if (h < 15f || h >= 330f) return 3;           // red
        if (h < 45f) return 4;                        // orange
        if (h < 70f) return 5;                        // yellow
        if (h < 170f) return 6;                       // green
        if (h < 260f) return 7;                       // blue
        return 8;                                     // purple
    }
}
