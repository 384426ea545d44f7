/*
 * Runs the package's registered test methods end to end against an in-process VisionServer on a
 * loopback port. The server's camera folder is a fresh temporary directory holding a three-byte
 * Top.jpg. Each test gets its own instance, so its own folder, server and connection. The
 * constructor gives the package model ModelA, nest 2 and the opened service, and Run looks a
 * method up by name and calls it with the given parameters.
 */
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.DB.Models;
using IDEA.Vision;
using VisionRunner.Services;
using VisionRunner.Tests;
using Xunit;

namespace VisionRunner.UnitTests;

public class VisionTestMethodsTests
{
  private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
  private readonly VisionTestMethods _package = new() { Nest = 2 };

  public VisionTestMethodsTests()
  {
    File.WriteAllBytes(Path.Combine(_folder, "Top.jpg"), [1, 2, 3]);
    var service = new VisionRunnerService();
    // Start(0) lets the system pick a free port, and Start returns that port.
    service.Open("localhost", new VisionServer(_folder).Start(0));
    _package.ModelProvider.CurrentModel = new Model("ModelA");
    _package.ServiceManager.Add(service);
  }

  private StepExecutionResult Run(string method, params StepParameter[] parameters)
    => _package.GetTestMethodRegistrations().Single(r => r.Name == method).Method(new(parameters));

  /// <summary>
  /// Process parameters carry their process and step names in Data columns, not in Value.
  /// </summary>
  private static StepParameter Process(string name, string processName)
    => new(name, Data: new() { ["Process Name"] = processName, ["Step Name"] = "Inspect" });

  private StepExecutionResult RunStep(string processName, string useLastCapture = "false")
    => Run("RunVisionStep", Process("Step to Run", processName), new("Use Last Capture", useLastCapture), new("Save to Variable", "Result"));

  [Fact]
  public void Registrations_NameTheFiveMethods()
  {
    Assert.Same(_package, _package.GetTestMethodPackageDescriptor().Instance);
    Assert.Equal(["RunVisionStep", "RunVisionCleanup", "UpdateVisionContext", "OverwriteImageCapture", "SaveImageToHistory"], _package.GetTestMethodRegistrations().Select(r => r.Name));
  }

  [Fact]
  public void RunVisionStep_SavesTheJudgement()
  {
    // The expected details follow the server's format: model ModelA, nest 2, process Top, step
    // Inspect, and the three bytes of Top.jpg.
    Assert.Equal(new(true, "ModelA nest 2 Top/Inspect: 3 bytes"), RunStep("Top"));
    Assert.Equal("OK", _package.VariableManager["Result"]);
  }

  [Fact]
  public void RunVisionCleanup_ForgetsTheCaptures()
  {
    RunStep("Top");
    Assert.True(Run("RunVisionCleanup").Passed);
    Assert.False(Run("OverwriteImageCapture", Process("From", "Top"), Process("To", "Side")).Passed);
  }

  [Fact]
  public void UpdateVisionContext_ReloadsTheCamera()
  {
    File.WriteAllBytes(Path.Combine(_folder, "Side.jpg"), [4]);
    // Side.jpg is written after the server has loaded its camera, so this run fails until
    // UpdateVisionContext reloads the folder.
    Assert.False(RunStep("Side").Passed);
    Assert.True(Run("UpdateVisionContext").Passed);
    Assert.True(RunStep("Side").Passed);
  }

  [Fact]
  public void OverwriteImageCapture_CopiesTheCapture()
  {
    RunStep("Top");
    Assert.True(Run("OverwriteImageCapture", Process("From", "Top"), Process("To", "Side")).Passed);
    // Side has no camera image, so this only passes because the overwrite stored Top's capture
    // under Side.
    Assert.True(RunStep("Side", "true").Passed);
  }

  [Fact]
  public void SaveImageToHistory_KeepsTheNewestPairs()
  {
    RunStep("Top");
    for (var i = 0; i < 2; i++)
    {
      // With Max Images Count 1, the second save deletes the first .jpg/.dat pair, which leaves
      // one pair, or two files.
      Assert.True(Run("SaveImageToHistory", Process("From", "Top"), new("Max Images Count", "1"), new("Explicit Folder Name", "Lot")).Passed);
    }
    Assert.Equal(2, Directory.GetFiles(Path.Combine(_folder, "History", "Lot")).Length);
  }

  [Fact]
  public void Methods_FailWithTheReason()
  {
    Assert.Contains("'To' parameter", Run("OverwriteImageCapture", Process("From", "Top"), Process("To", "")).Message);
    _package.ModelProvider.CurrentModel = null;
    Assert.Equal("Cannot find current model.", RunStep("Top").Message);
    _package.ServiceManager.Clear();
    Assert.Equal("Vision service is not properly added.", Run("RunVisionCleanup").Message);
    _package.ServiceManager.Add(new VisionRunnerService());
    Assert.Equal("Vision server is not open.", Run("UpdateVisionContext").Message);
  }
}
