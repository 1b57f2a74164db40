using System.Text;

namespace StandIn;

/// <summary>
/// The update server's model download, GET /update/models/RMBG-2.0.onnx. The real model is not here: the stand-in
/// generates a tiny ONNX graph with the real model's input and output (pixel_values [1,3,1024,1024] → alphas
/// [1,1,1024,1024]: the less near-white a pixel, the more foreground) and pads its doc_string to the exact length the
/// client checks. Nothing is stored; each request streams it anew.
/// </summary>
public static partial class UpdateServer
{
    private const long RmbgBytes = 366_913_548L;

    static partial void MapModels(RouteGroupBuilder group)
    {
        group.MapGet("/models/RMBG-2.0.onnx", async (HttpContext http) =>
        {
            var head = RmbgGraph();
            // doc_string (field 6) closes the file: its length makes the whole file exactly RmbgBytes (a length
            // this size takes a 5-byte varint).
            long pad = RmbgBytes - head.Length - 1 - 5;
            var prefix = Concat(head, [6 << 3 | 2], Varint(pad));
            http.Response.ContentType = "application/octet-stream";
            http.Response.ContentLength = prefix.Length + pad;
            await http.Response.Body.WriteAsync(prefix);
            var spaces = Enumerable.Repeat((byte)' ', 1 << 20).ToArray();
            for (long left = pad; left > 0; left -= spaces.Length)
                await http.Response.Body.WriteAsync(spaces.AsMemory(0, (int)Math.Min(left, spaces.Length)));
        });
    }

    /// <summary>ModelProto (IR 8, opset 13): ReduceMean over channels, then sigmoid(12 · (0.85 − mean)).</summary>
    private static byte[] RmbgGraph()
    {
        byte[] Node(string op, string[] inputs, string output, params byte[][] attributes) => Concat(
            inputs.Select(i => Str(1, i)).Append(Str(2, output)).Append(Str(4, op)).Concat(attributes.Select(a => Msg(5, a))));
        byte[] Scalar(string name, float value) => Concat(Int(2, 1), Msg(9, BitConverter.GetBytes(value)), Str(8, name));
        byte[] Value(string name, params long[] dims) => Concat(Str(1, name), Msg(2, Msg(1, Concat(Int(1, 1),
            Msg(2, Concat(dims.Select(d => Msg(1, Int(1, d)))))))));
        var graph = Concat(
            Msg(1, Node("ReduceMean", ["pixel_values"], "mean", Concat(Str(1, "axes"), Int(8, 1), Int(20, 7)))),
            Msg(1, Node("Sub", ["white", "mean"], "dark")),
            Msg(1, Node("Mul", ["dark", "gain"], "logit")),
            Msg(1, Node("Sigmoid", ["logit"], "alphas")),
            Str(2, "rmbg_standin"),
            Msg(5, Scalar("white", 0.85f)),
            Msg(5, Scalar("gain", 12f)),
            Msg(11, Value("pixel_values", 1, 3, 1024, 1024)),
            Msg(12, Value("alphas", 1, 1, 1024, 1024)));
        return Concat(Int(1, 8), Msg(8, Int(2, 13)), Msg(7, graph));
    }

    private static byte[] Varint(long value)
    {
        var bytes = new List<byte>();
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return bytes.ToArray();
    }

    private static byte[] Int(int field, long value) => Concat(Varint(field << 3), Varint(value));
    private static byte[] Msg(int field, byte[] payload) => Concat(Varint(field << 3 | 2), Varint(payload.Length), payload);
    private static byte[] Str(int field, string text) => Msg(field, Encoding.UTF8.GetBytes(text));
    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    private static byte[] Concat(IEnumerable<byte[]> parts) => parts.SelectMany(p => p).ToArray();
}
