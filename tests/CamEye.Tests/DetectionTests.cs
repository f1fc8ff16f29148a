using CamEye.Core.Detection;
using CamEye.Stubs;
using Google.Protobuf;
using Onnx;
using Xunit;

namespace CamEye.Tests;

public sealed class DetectionTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DetectorFindsTheCarInFrameSpace(bool dynamicAnchors)
    {
        var model = Path.Combine(TestProfile.NewDir("model"), "yolov5n.onnx");
        StandInModel.Write(model);
        if (dynamicAnchors)
        {
            // Every row is picked again through indices found at run time, so the output metadata
            // says -1 for the row count, as for a model exported with dynamic axes.
            var proto = ModelProto.Parser.ParseFrom(File.ReadAllBytes(model));
            var g = proto.Graph;
            // The last node is the Concat that produced output0; renaming its output lets the
            // nodes added below read it and produce output0 in its place.
            g.Node.Last().Output[0] = "all";
            g.Initializer.Add(new TensorProto { Name = "rowAxis", DataType = (int)TensorProto.Types.DataType.Int64, Int64Data = { 1 } });
            // count is never negative, so count + 1 is never zero, and NonZero returns every one
            // of the 96 row indices; the values are unchanged, and only the declared shape becomes
            // dynamic.
            g.Node.Add(new NodeProto { OpType = "Add", Input = { "count", "c1" }, Output = { "nonZero" } });
            g.Node.Add(new NodeProto { OpType = "NonZero", Input = { "nonZero" }, Output = { "at" } });
            // NonZero on the [1,96,1] count gives a [3,96] index table, and taking index 1 along
            // its first axis leaves the 96 row positions.
            g.Node.Add(new NodeProto { OpType = "Gather", Input = { "at", "rowAxis" }, Output = { "rowsAt" } });
            g.Node.Add(new NodeProto { OpType = "Gather", Input = { "all", "rowsAt" }, Output = { "output0" }, Attribute = { new AttributeProto { Name = "axis", Type = AttributeProto.Types.AttributeType.Int, I = 1 } } });
            g.Output[0].Type.TensorType.Shape.Dim[1] = new TensorShapeProto.Types.Dimension { DimParam = "anchors" };
            File.WriteAllBytes(model, proto.ToByteArray());
        }
        using var det = new YoloDetector(model);
        // A dark blue 1280x720 frame (BGR 16,0,0) with a red rectangle (BGR 16,0,200) at 300,200 of 240x120.
        var bgr = new byte[1280 * 720 * 3];
        for (int y = 0; y < 720; y++)
            for (int x = 0; x < 1280; x++)
            {
                int o = (y * 1280 + x) * 3;
                bgr[o] = 16;
                if (x >= 300 && x < 540 && y >= 200 && y < 320) bgr[o + 2] = 200;
            }
        var box = Assert.Single(det.Detect(bgr, 1280, 720, 0.35f));
        Assert.Equal("car", box.ClassName);
        Assert.InRange(box.X, 295, 305);
        Assert.InRange(box.Y, 195, 205);
        Assert.InRange(box.X + box.Width, 535, 545);
        Assert.InRange(box.Y + box.Height, 315, 325);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DecodeReadsBothLayoutsAndDropsRowsUnderTheThreshold(bool transposed)
    {
        // 90 rows of [cx,cy,w,h,objectness,80 classes], or 90 columns of [cx,cy,w,h,80 classes].
        int n = 90, c = transposed ? 84 : 85;
        var data = new float[n * c];
        void Row(int i, int cls, float obj, float score)
        {
            float[] xywh = [320, 320, 100, 50];
            for (int j = 0; j < 4; j++) Set(i, j, xywh[j]);
            // Without an objectness column the class score carries the whole confidence.
            if (transposed) Set(i, 4 + cls, obj * score);
            else { Set(i, 4, obj); Set(i, 5 + cls, score); }
        }
        void Set(int i, int j, float v) => data[transposed ? j * n + i : i * c + j] = v;
        // 0.9 × 0.8 = 0.72, the only row at or above the 0.35 threshold.
        Row(0, 2, 0.9f, 0.8f);  // car, 0.72
        Row(1, 0, 0.5f, 0.6f);  // person, 0.30: under 0.35
        Row(2, 7, 0.2f, 1f);    // truck, 0.20: under 0.35
        int[] dims = transposed ? [1, c, n] : [1, n, c];
        // 1280x720 letterboxed: scale 0.5, padY 140.
        var box = Assert.Single(YoloDetector.Decode(data, dims, 0.5f, 0, 140, 1280, 720, 0.35f));
        // cx 320 / 0.5 = 640 and w 100 / 0.5 = 200, so X = 640 - 100 = 540; cy (320 - 140) / 0.5 =
        // 360 and h 50 / 0.5 = 100, so Y = 360 - 50 = 310.
        Assert.Equal(("car", 540f, 310f, 200f, 100f), (box.ClassName, box.X, box.Y, box.Width, box.Height));
        Assert.Equal(0.72f, box.Confidence, 4);
    }

    [Fact]
    public void DecodeTrimsABoxCutByTheFrameEdgeToWhatIsInside()
    {
        // A car at cx 10, cy 5 of 40x20: 10 px of it lie left of the frame and 5 px above it.
        var data = new float[84];
        (data[0], data[1], data[2], data[3], data[4 + 2]) = (10f, 5f, 40f, 20f, 0.9f);
        // Scale 1 with no padding: the box spans -10..30 by -5..15 and is cut at 0, leaving 30 by
        // 15.
        var box = Assert.Single(YoloDetector.Decode(data, [1, 84], 1f, 0, 0, 640, 480, 0.35f));
        Assert.Equal((0f, 0f, 30f, 15f), (box.X, box.Y, box.Width, box.Height));
    }

    [Fact]
    public void NmsSuppressesOverlapsOfTheSameClassOnly()
    {
        static DetectionBox B(int cls, float conf, float x) => new(cls, CocoClasses.Names[cls], conf, x, 0, 100, 100, "", 0);
        // The two class-2 boxes at x 0 and x 10 overlap by 90 × 100 out of a union of 11000, which
        // is about 0.82 and above 0.45, so 0.8 is dropped. The class-7 box overlaps as much but is
        // a different class, and the box at x 300 does not overlap at all.
        var kept = YoloDetector.Nms([B(2, 0.8f, 10), B(2, 0.9f, 0), B(7, 0.7f, 10), B(2, 0.6f, 300)], 0.45f);
        Assert.Equal([0.9f, 0.7f, 0.6f], kept.Select(b => b.Confidence));
    }

    [Theory]
    [InlineData(0, 0, 200, "red")]
    [InlineData(200, 60, 0, "blue")]
    [InlineData(0, 180, 0, "green")]
    [InlineData(0, 220, 230, "yellow")]
    [InlineData(240, 240, 240, "white")]
    [InlineData(120, 120, 120, "gray")]
    [InlineData(10, 10, 10, "black")]
    public void ColorOfASolidCrop(byte b, byte g, byte r, string name)
    {
        // Sixteen copies of one BGR pixel fill the 4x4 crop, so the single colour must take the
        // whole share of 1.
        var crop = Enumerable.Repeat(new[] { b, g, r }, 16).SelectMany(p => p).ToArray();
        Assert.Equal(name, ColorClassifier.ClassifyBgr(crop, 4, 4, out var share));
        Assert.Equal(1f, share);
    }

    [Fact]
    public void ColorOfAMixedCropIsTheLargestShare()
    {
        byte[] red = [0, 0, 200], blue = [200, 60, 0];
        // Three red pixels and one blue pixel in a 2x2 crop give red 3 of 4, a share of 0.75.
        var crop = new[] { red, red, red, blue }.SelectMany(p => p).ToArray();
        Assert.Equal("red", ColorClassifier.ClassifyBgr(crop, 2, 2, out var share));
        Assert.Equal(0.75f, share);
    }
}
