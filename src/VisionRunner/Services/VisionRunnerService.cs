/*
 * Sends vision commands over a single TCP connection, one JSON line per command, and reads one
 * JSON line back as a VisionStepResult. Open must be called first, because every command writes
 * and reads through the streams it creates. RunStep retries after I/O or JSON failures and gives
 * null once all attempts fail. Cleanup and UpdateContext throw InvalidOperationException carrying
 * the server's details when the reply did not pass.
 */
using System.Net.Sockets;
using System.Text.Json;
using VisionRunner.Models.Commands;
using VisionRunner.Models.Results;

namespace VisionRunner.Services;

public class VisionRunnerService
{
  private TcpClient? _client;
  private StreamReader? _reader;
  private StreamWriter? _writer;

  public bool IsOpen => _client?.Connected == true;

  public void Open(string host, int port)
  {
    _client = new TcpClient(host, port);
    _reader = new StreamReader(_client.GetStream());
    _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true };
  }

  public VisionStepResult? RunStep(StepRunningOptions options, int attempts)
  {
    // With attempts of zero or less, the loop never runs and null comes back without anything
    // being sent.
    for (var attempt = 0; attempt < attempts; attempt++)
    {
      try
      {
        return Send("RunStep", options);
      }
      catch (Exception ex) when (ex is IOException or JsonException)
      {
      }
    }
    return null;
  }

  public void Cleanup() => Send("Cleanup", mustPass: true);

  public void UpdateContext() => Send("UpdateContext", mustPass: true);

  public VisionStepResult PasteImage(StepRunningOptions options) => Send("PasteImage", options);

  public VisionStepResult PasteImageToHistory(StepRunningOptions options) => Send("PasteImageToHistory", options);

  private VisionStepResult Send(string command, StepRunningOptions? options = null, bool mustPass = false)
  {
    _writer!.WriteLine(JsonSerializer.Serialize(new { Command = command, Options = options }));
    // A null line means the server closed the connection; raising IOException lets RunStep count
    // it as a failed attempt.
    var reply = _reader!.ReadLine() ?? throw new IOException("Connection closed.");
    var result = JsonSerializer.Deserialize<VisionStepResult>(reply)!;
    return result.Passed || !mustPass ? result : throw new InvalidOperationException(result.Details);
  }
}
