// Stand-in for yolov5n.onnx, the YOLO detection model, which cannot be had here. It writes an ONNX
// graph with that model's signature (input "images" float [1,3,640,640], planar RGB 0..255; output
// "output0" float [1,96,85]: cx, cy, w, h, objectness, 80 class scores) that finds saturated
// colour patches instead of objects. Every output value is computed from the input pixels:
// - the input is average-pooled 4x4 into 160x160 cells;
// - a cell belongs to an object when max(R,G,B) - min(R,G,B) > 64 (grey, dark and the black
//   letterbox padding do not);
// - row k collects the object cells whose blue value rounds to k in B/8 (round half to even), so
//   B = 0 gives class 0 (person), B = 16 class 2 (car), B = 56 class 7 (truck);
// - its box is the bounding box of those cells in 640 input pixels, its objectness
//   min(1, pixels / 1024) in input pixels, and its class score 1 for class k when it has any
//   cell (0 for every class otherwise, and for k >= 80).
using Onnx;

namespace CamEye.Stubs;

public static class StandInModel
{
    private const int Rows = 96;
    private const int Size = 640, Cell = 4, Grid = Size / Cell, Classes = 80;

    /// <summary>Writes the model to the path given as the only argument.</summary>
    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: ModelStub <path/to/yolov5n.onnx>"); return 2; }
        Write(args[0]);
        Console.WriteLine("wrote " + Path.GetFullPath(args[0]));
        return 0;
    }

    public static void Write(string path)
    {
        var g = new GraphProto { Name = "colour-patches" };
        g.Input.Add(Value("images", 1, 3, Size, Size));
        g.Output.Add(Value("output0", 1, Rows, 5 + Classes));
        Const(g, "c1", [1], 1f);
        Const(g, "c64", [1], 64f);
        Const(g, "c8", [1], 8f);
        Const(g, "half", [1], 0.5f);
        Const(g, "perPixel", [1], Cell * Cell / 1024f);
        Const(g, "size", [1], Size);
        Const(g, "rows", [Rows, 1, 1], Enumerable.Range(0, Rows).Select(k => (float)k).ToArray());
        Const(g, "rowIds", [Rows, 1], Enumerable.Range(0, Rows).Select(k => (float)k).ToArray());
        Const(g, "classIds", [Classes], Enumerable.Range(0, Classes).Select(c => (float)c).ToArray());
        // A present cell i weighs 4(i+1) (its far edge) or 640 - 4i (640 minus its near edge), so a
        // max over the cells gives the far edge, or 640 minus the near edge.
        Const(g, "far", [Grid], Enumerable.Range(0, Grid).Select(i => (float)(Cell * (i + 1))).ToArray());
        Const(g, "near", [Grid], Enumerable.Range(0, Grid).Select(i => (float)(Size - Cell * i)).ToArray());
        g.Initializer.Add(new TensorProto { Name = "blue", DataType = (int)TensorProto.Types.DataType.Int64, Dims = { 1 }, Int64Data = { 2 } });
        g.Initializer.Add(new TensorProto { Name = "axis2", DataType = (int)TensorProto.Types.DataType.Int64, Dims = { 1 }, Int64Data = { 2 } });
        g.Initializer.Add(new TensorProto { Name = "axis3", DataType = (int)TensorProto.Types.DataType.Int64, Dims = { 1 }, Int64Data = { 3 } });

        Node(g, "AveragePool", ["images"], "cells", Ints("kernel_shape", Cell, Cell), Ints("strides", Cell, Cell));
        Node(g, "ReduceMax", ["cells"], "hi", Ints("axes", 1));
        Node(g, "ReduceMin", ["cells"], "lo", Ints("axes", 1));
        Node(g, "Sub", ["hi", "lo"], "chroma");
        Node(g, "Greater", ["chroma", "c64"], "saturated");
        Node(g, "Gather", ["cells", "blue"], "b", Int("axis", 1));
        Node(g, "Div", ["b", "c8"], "b8");
        Node(g, "Round", ["b8"], "bin");
        Node(g, "Equal", ["bin", "rows"], "inRow");                 // [1,96,160,160]
        Node(g, "And", ["inRow", "saturated"], "maskBool");
        Node(g, "Cast", ["maskBool"], "mask", Int("to", (int)TensorProto.Types.DataType.Float));
        Node(g, "ReduceMax", ["mask"], "cols", Ints("axes", 2), Int("keepdims", 0));   // [1,96,160] per x
        Node(g, "ReduceMax", ["mask"], "lines", Ints("axes", 3), Int("keepdims", 0));  // [1,96,160] per y
        Node(g, "ReduceSum", ["mask", "axis3"], "lineSums", Int("keepdims", 0));
        Node(g, "ReduceSum", ["lineSums", "axis2"], "count");                          // [1,96,1]
        Edges(g, "cols", "x");
        Edges(g, "lines", "y");
        Node(g, "Mul", ["count", "perPixel"], "share");
        Node(g, "Min", ["share", "c1"], "score");
        Node(g, "Min", ["count", "c1"], "present");
        Node(g, "Equal", ["rowIds", "classIds"], "isClass");        // [96,80]
        Node(g, "Cast", ["isClass"], "oneHot", Int("to", (int)TensorProto.Types.DataType.Float));
        Node(g, "Mul", ["present", "oneHot"], "classScores");       // [1,96,80]
        Node(g, "Concat", ["xCentre", "yCentre", "xSize", "ySize", "score", "classScores"], "output0", Int("axis", 2));

        var model = new ModelProto { IrVersion = 7, ProducerName = "CamEye ModelStub (stand-in)", Graph = g };
        model.OpsetImport.Add(new OperatorSetIdProto { Version = 13 });
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        model.WriteToFile(path);
    }

    /// <summary>Centre and size ([1,96,1] each) along one axis from the per-cell presence [1,96,160].</summary>
    private static void Edges(GraphProto g, string presence, string axis)
    {
        Node(g, "Mul", [presence, "far"], axis + "FarW");
        Node(g, "ReduceMax", [axis + "FarW"], axis + "Far", Ints("axes", 2));
        Node(g, "Mul", [presence, "near"], axis + "NearW");
        Node(g, "ReduceMax", [axis + "NearW"], axis + "NearM", Ints("axes", 2));
        Node(g, "Sub", ["size", axis + "NearM"], axis + "Near");
        Node(g, "Add", [axis + "Near", axis + "Far"], axis + "Sum");
        Node(g, "Mul", [axis + "Sum", "half"], axis + "Centre");
        Node(g, "Sub", [axis + "Far", axis + "Near"], axis + "Span");
        // A row without cells has far 0 and near 640; its size is held at 0.
        Node(g, "Relu", [axis + "Span"], axis + "Size");
    }

    private static void Node(GraphProto g, string op, string[] inputs, string output, params AttributeProto[] attrs)
    {
        var n = new NodeProto { OpType = op, Name = output };
        n.Input.AddRange(inputs);
        n.Output.Add(output);
        n.Attribute.AddRange(attrs);
        g.Node.Add(n);
    }

    private static AttributeProto Ints(string name, params long[] v)
    {
        var a = new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Ints };
        a.Ints.AddRange(v);
        return a;
    }

    private static AttributeProto Int(string name, long v) =>
        new() { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = v };

    private static void Const(GraphProto g, string name, long[] dims, params float[] v)
    {
        var t = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float };
        t.Dims.AddRange(dims);
        t.FloatData.AddRange(v);
        g.Initializer.Add(t);
    }

    private static ValueInfoProto Value(string name, params long[] dims)
    {
        var shape = new TensorShapeProto();
        foreach (var d in dims) shape.Dim.Add(new TensorShapeProto.Types.Dimension { DimValue = d });
        return new ValueInfoProto
        {
            Name = name,
            Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = shape } },
        };
    }
}
