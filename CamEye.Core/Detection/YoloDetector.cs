using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace CamEye.Core.Detection;

/// <summary>
/// YOLO (COCO-80) ONNX inference over BGR24 frames.
/// Input is letterboxed to 640x640 (aspect preserved, zero padding), so boxes map back
/// to the original frame with one inverse transform. Output is [1,84,N] (box + class scores)
/// or [1,85,N] (box + objectness + class scores).
/// </summary>
public sealed class YoloDetector : IDisposable
{
    /// <summary>Model input edge in pixels.</summary>
    public const int InputSize = 640;
    private const float LetterboxFill = 114f;

    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly TensorElementType _inputDtype;

    public YoloDetector(string modelPath, int? threads = null)
    {
        using var so = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        // A null or non-positive thread count leaves the runtime's default intra-op thread count
        // in place.
        if (threads > 0) so.IntraOpNumThreads = threads.Value;
        _session = new InferenceSession(modelPath, so);
        _inputName = _session.InputMetadata.Keys.First();
        _inputDtype = _session.InputMetadata[_inputName].ElementDataType;
        ModelPath = Path.GetFullPath(modelPath);
    }

    public string ModelPath { get; }

    public IReadOnlyList<DetectionBox> Detect(byte[] bgr24, int width, int height,
                                              float minConfidence, float iouThreshold = 0.45f)
    {
        // --- letterbox: keep aspect, padding stays zero ---
        float scale = Math.Min(InputSize / (float)width, InputSize / (float)height);
        // Example: a 1920x1080 frame gives scale 1/3, so newW 640, newH 360, padX 0, padY 140.
        int newW = (int)Math.Round(width * scale), newH = (int)Math.Round(height * scale);
        int padX = (InputSize - newW) / 2, padY = (InputSize - newH) / 2;

        var input = new float[3 * InputSize * InputSize];

        for (int yy = 0; yy < newH; yy++)
        {
            // Maps the centre of the output pixel back to source coordinates, so the bilinear taps
            // line up with the centres of the source pixels.
            float sy = (yy + 0.5f) / newH * height - 0.5f;
            int y0 = Math.Clamp((int)Math.Floor(sy), 0, height - 1);
            // At the bottom and right edges y1 or x1 clamps to the same row or column, which turns
            // the blend into a plain copy of the edge.
            int y1 = Math.Clamp(y0 + 1, 0, height - 1);
            float fy = sy - y0;

            for (int xx = 0; xx < newW; xx++)
            {
                float sx = (xx + 0.5f) / newW * width - 0.5f;
                int x0 = Math.Clamp((int)Math.Floor(sx), 0, width - 1);
                int x1 = Math.Clamp(x0 + 1, 0, width - 1);
                float fx = sx - x0;

                int p00 = y0 * width + x0, p10 = y0 * width + x1;
                int p01 = y1 * width + x0, p11 = y1 * width + x1;
                float w00 = (1f - fx) * (1f - fy), w10 = fx * (1f - fy);
                float w01 = (1f - fx) * fy, w11 = fx * fy;

                int o = (padY + yy) * InputSize + (padX + xx);
                // Source bytes are B,G,R, so offset +2 (red) goes into plane 0; the tensor is
                // planar RGB with raw 0..255 values that are not normalised.
                input[o] = bgr24[p00 * 3 + 2] * w00 + bgr24[p10 * 3 + 2] * w10 + bgr24[p01 * 3 + 2] * w01 + bgr24[p11 * 3 + 2] * w11;
                input[InputSize * InputSize + o] = bgr24[p00 * 3 + 1] * w00 + bgr24[p10 * 3 + 1] * w10 + bgr24[p01 * 3 + 1] * w01 + bgr24[p11 * 3 + 1] * w11;
                input[2 * InputSize * InputSize + o] = bgr24[p00 * 3] * w00 + bgr24[p10 * 3] * w10 + bgr24[p01 * 3] * w01 + bgr24[p11 * 3] * w11;
            }
        }

        var tensor = new DenseTensor<float>(input, [1, 3, InputSize, InputSize]);
        using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, tensor)]);
        // Only the first output is decoded, in the shape Run gave it: a model exported with dynamic
        // axes reports -1 for the anchor count in its metadata.
        var output = results.First().AsTensor<float>();
        var data = output.ToArray();

        return Decode(data, output.Dimensions, scale, padX, padY, width, height,
                      minConfidence, iouThreshold);
    }

    /// <summary>Decodes [1,84,N] or [1,85,N] (objectness) output
    /// into frame-space boxes. Pure function; unit-testable without a model.</summary>
    internal static IReadOnlyList<DetectionBox> Decode(float[] data, ReadOnlySpan<int> dims,
        float scale, int padX, int padY, int frameWidth, int frameHeight,
        float minConfidence, float iouThreshold = 0.45f)
    {
        // Handles both a 2-D [rows, cols] shape and a batched [1, C, N] shape.
        int rows = dims.Length == 2 ? dims[0] : dims[1];
        int cols = dims.Length == 2 ? dims[1] : dims[2];
        // raw heads come as [1, C, N] with N >> C; treat as transposed for cell access
        bool transposed = dims.Length == 3 && dims[1] < dims[2];
        // When transposed, row i is column i of the raw [C, N] buffer, so element (i, j) is at j*N
        // + i.
        float At(int i, int j) => transposed ? data[j * rows + i] : data[i * cols + j];
        if (transposed) (rows, cols) = (cols, rows);

        // 85 columns: cx,cy,w,h,objectness + 80 class scores. 84 columns: cx,cy,w,h + 80 class scores.
        bool hasObjectness = Math.Min(rows, cols) == 85;
        int first = hasObjectness ? 5 : 4;
        var boxes = new List<DetectionBox>();

        for (int i = 0; i < rows; i++)
        {
            float objConf = hasObjectness ? At(i, 4) : 1f;
            // When there is no objectness column, objConf is 1, so only the class score is tested
            // against the threshold.
            if (objConf < minConfidence) continue;

            float best = 0f;
            int bestCls = -1;
            for (int c = first; c < cols; c++)
            {
                float v = At(i, c);
                // The strict > with a start value of 0 means a row whose scores are all zero keeps
                // bestCls at -1 and is skipped below.
                if (v > best) { best = v; bestCls = c - first; }
            }
            float conf = objConf * best;
            if (conf < minConfidence || bestCls < 0) continue;

            float p0 = At(i, 0), p1 = At(i, 1), p2 = At(i, 2), p3 = At(i, 3);
            // Undoes the letterbox: subtract the padding, then divide by the scale. Example: cy
            // 320 with padY 140 at scale 1/3 gives 540.
            float x1 = (p0 - padX) / scale, y1 = (p1 - padY) / scale;
            float w = p2 / scale, h = p3 / scale;
            // The centre is converted to the top-left corner and clamped into the frame before the
            // size is trimmed.
            float left = x1 - w / 2, top = y1 - h / 2;
            x1 = Math.Clamp(left, 0, frameWidth);
            y1 = Math.Clamp(top, 0, frameHeight);
            // clamp size to image bounds; a corner moved in by the clamp keeps the far edge in place
            w = Math.Min(left + w, frameWidth) - x1;
            h = Math.Min(top + h, frameHeight) - y1;
            // Boxes 2 px or narrower after clamping are dropped as degenerate.
            if (w <= 2 || h <= 2) continue;

            // CocoClasses.Names is indexed by bestCls, so the model must have at most as many
            // classes as that table.
            boxes.Add(new DetectionBox(bestCls, CocoClasses.Names[bestCls], conf, x1, y1, w, h, "", 0f));
        }

        return Nms(boxes, iouThreshold);
    }

    /// <summary>Class-aware NMS: overlapping boxes of the same class are suppressed,
    /// keeping the most confident one.</summary>
    internal static List<DetectionBox> Nms(List<DetectionBox> boxes, float iouThreshold)
    {
        var kept = new List<DetectionBox>();
        foreach (var cls in boxes.GroupBy(b => b.ClassIndex))
        {
            // Greedy selection: the highest-confidence box removes every lower box of its class
            // whose IoU is above the threshold.
            var pool = cls.OrderByDescending(b => b.Confidence).ToList();
            while (pool.Count > 0)
            {
                var best = pool[0];
                pool.RemoveAt(0);
                kept.Add(best);
                for (int i = pool.Count - 1; i >= 0; i--)
                {
                    // The loop runs backwards so RemoveAt does not shift the indices still to be
                    // visited.
                    if (IoU(best, pool[i]) > iouThreshold) pool.RemoveAt(i);
                }
            }
        }
        return kept.OrderByDescending(b => b.Confidence).ToList();
    }

    internal static float IoU(DetectionBox a, DetectionBox b)
    {
        float x1 = Math.Max(a.X, b.X), y1 = Math.Max(a.Y, b.Y);
        float x2 = Math.Min(a.X + a.Width, b.X + b.Width);
        float y2 = Math.Min(a.Y + a.Height, b.Y + b.Height);
        float inter = Math.Max(0, x2 - x1) * Math.Max(0, y2 - y1);
        float union = a.Width * a.Height + b.Width * b.Height - inter;
        // Guards against division by zero for zero-area boxes.
        return union <= 0 ? 0 : inter / union;
    }

    public void Dispose() => _session.Dispose();
}
