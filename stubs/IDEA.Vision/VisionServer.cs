// Stand-in for the IDEA vision server (not to be had), a client at a time; its camera: a folder of <process>.jpg.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using IDEA.Vision.Models;

namespace IDEA.Vision;

public class VisionServer(string folder)
{
  private readonly Dictionary<string, byte[]> _lastCaptures = new();
  private Dictionary<string, byte[]> _camera = LoadCamera(folder);

  public static void Main(string[] args)
  {
    Console.WriteLine($"Listening on port {new VisionServer(args[1]).Start(int.Parse(args[0]))}");
    Thread.Sleep(Timeout.Infinite);
  }

  public int Start(int port)
  {
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    new Thread(() =>
    {
      while (true)
      {
        using var client = listener.AcceptTcpClient();
        var reader = new StreamReader(client.GetStream());
        var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        while (reader.ReadLine() is { } line)
        {
          var request = JsonNode.Parse(line)!;
          var (passed, details) = Handle((string)request["Command"]!, request["Options"]);
          var judgement = new Judgement(passed ? "OK" : "NG");
          writer.WriteLine(JsonSerializer.Serialize(new { Passed = passed, Details = details, DetailedResult = new VisionDetailedResult(judgement) }));
        }
      }
    }) { IsBackground = true }.Start();
    return ((IPEndPoint)listener.LocalEndpoint).Port;
  }

  private (bool, string) Handle(string command, JsonNode? options)
  {
    switch (command)
    {
      case "RunStep":
        var procName = (string)options!["ProcName"]!;
        var useLastCapture = (bool)options["UseLastCapture"]! && _lastCaptures.ContainsKey(procName);
        return useLastCapture || Capture(_camera, procName, procName)
          ? (true, $"{options["ModelName"]} nest {options["Nest"]} {procName}/{options["VstepName"]}: {_lastCaptures[procName].Length} bytes")
          : (false, $"No camera image for process {procName}.");
      case "PasteImage":
        var paste = options!["ImagePaste"].Deserialize<ImagePasteProps>()!;
        return Capture(_lastCaptures, paste.From, paste.To) ? (true, "Pasted.") : (false, $"Process {paste.From} has no capture.");
      case "PasteImageToHistory":
        var history = options!["ImageToHistory"].Deserialize<ImageToHistoryProps>()!;
        if (!_lastCaptures.TryGetValue(history.From, out var capture))
        {
          return (false, $"Process {history.From} has no capture.");
        }
        var folderName = string.IsNullOrEmpty(history.FolderName) ? (string)options["ModelName"]! : history.FolderName;
        var historyFolder = Directory.CreateDirectory(Path.Combine(folder, "History", folderName)).FullName;
        var path = Path.Combine(historyFolder, $"{history.From}_{DateTime.Now:yyyyMMddHHmmssfffffff}");
        File.WriteAllBytes(path + ".jpg", capture);
        File.WriteAllText(path + ".dat", options.ToJsonString());
        var byAge = Directory.GetFiles(historyFolder, "*.jpg").OrderBy(f => Path.GetFileNameWithoutExtension(f).Split('_')[^1]);
        foreach (var old in byAge.SkipLast(history.MaximumImages))
        {
          File.Delete(old);
          File.Delete(Path.ChangeExtension(old, ".dat"));
        }
        return (true, $"Saved {path}.jpg");
      case "Cleanup":
        _lastCaptures.Clear();
        return (true, "Cleared.");
      case "UpdateContext":
        _camera = LoadCamera(folder);
        return (true, "Reloaded.");
    }
    return (false, $"Unknown command {command}.");
  }

  private bool Capture(Dictionary<string, byte[]> source, string from, string to)
  {
    if (source.TryGetValue(from, out var image))
    {
      _lastCaptures[to] = image;
    }
    return image != null;
  }

  private static Dictionary<string, byte[]> LoadCamera(string folder)
    => Directory.GetFiles(folder, "*.jpg").ToDictionary(f => Path.GetFileNameWithoutExtension(f), File.ReadAllBytes);
}
