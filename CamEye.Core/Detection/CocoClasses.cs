namespace CamEye.Core.Detection;

/// <summary>The 80 COCO class names in YOLO index order, and the classes CamEye keeps.</summary>
public static class CocoClasses
{
    public static readonly string[] Names =
    [
        "person", "bicycle", "car", "motorcycle", "airplane", "bus", "train", "truck", "boat",
        "traffic light", "fire hydrant", "stop sign", "parking meter", "bench", "bird", "cat", "dog",
        "horse", "sheep", "cow", "elephant", "bear", "zebra", "giraffe", "backpack", "umbrella",
        "handbag", "tie", "suitcase", "frisbee", "skis", "snowboard", "sports ball", "kite",
        "baseball bat", "baseball glove", "skateboard", "surfboard", "tennis racket", "bottle",
        "wine glass", "cup", "fork", "knife", "spoon", "bowl", "banana", "apple", "sandwich", "orange",
        "broccoli", "carrot", "hot dog", "pizza", "donut", "cake", "chair", "couch", "potted plant",
        "bed", "dining table", "toilet", "tv", "laptop", "mouse", "remote", "keyboard", "cell phone",
        "microwave", "oven", "toaster", "sink", "refrigerator", "book", "clock", "vase", "scissors",
        "teddy bear", "hair drier", "toothbrush",
    ];

    /// <summary>Classes that become detection rows, in index order.</summary>
    public static readonly IReadOnlyList<string> Tracked =
        ["person", "bicycle", "car", "motorcycle", "bus", "truck", "cat", "dog"];

    /// <summary>The vehicles among the tracked classes; their crops get a colour.</summary>
    public static readonly IReadOnlySet<string> ColorTracked =
        new HashSet<string> { "bicycle", "car", "motorcycle", "bus", "truck" };

    public static bool IsTracked(string name) => Tracked.Contains(name);
}
