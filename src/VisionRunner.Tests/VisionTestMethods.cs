/*
 * Exposes vision operations as step methods for the test executive, each registered under a name
 * from MethodNames. Every handler first fetches the registered vision runner service, which must
 * exist and be open. It then builds a StepRunningOptions from the step's parameters, the current
 * model name and the Nest, calls the service, and turns the outcome into a pass or fail result.
 * Handlers catch all exceptions and return a failed result instead of throwing. RunVisionStep can
 * also copy the step's judgement value into a named variable.
 */
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.Vision.Models;
using Serilog;
using VisionRunner.Models.Commands;
using VisionRunner.Models.Results;
using VisionRunner.Services;
using ITETestExecutiveDBModels = IDEA.TestExecutive.DB.Models;

namespace VisionRunner.Tests;

public class VisionTestMethods : TestMethodPackageBase, IExplicitTestMethods
{
  /// <summary>
  /// Placeholder value for "Save to Variable". When the parameter holds exactly this dash, or is
  /// blank, nothing is written to a variable.
  /// </summary>
  private const string _visionParamDefaultString = "-";

  /// <summary>
  /// Each registration pairs a MethodNames constant with the handler of the same name. The
  /// constants are built with nameof, so the registered text equals the identifier.
  /// </summary>
  public virtual IEnumerable<TestMethodRegistration> GetTestMethodRegistrations()
  {
    yield return new TestMethodRegistration(MethodNames.RunVisionStep, RunVisionStep);
    yield return new TestMethodRegistration(MethodNames.RunVisionCleanup, RunVisionCleanup);
    yield return new TestMethodRegistration(MethodNames.UpdateVisionContext, UpdateVisionContext);
    yield return new TestMethodRegistration(MethodNames.OverwriteImageCapture, OverwriteImageCapture);
    yield return new TestMethodRegistration(MethodNames.SaveImageToHistory, SaveImageToHistory);
  }

  public override ITestPackageDescriptor GetTestMethodPackageDescriptor()
  {
    return new TestPackageDescriptor(typeof(VisionTestMethods), this);
  }

  public virtual StepExecutionResult RunVisionStep(StepExecutionInput paramList)
  {
    try
    {
      // The step's pass flag and message come straight from the vision result's Passed and
      // Details.
      VisionStepResult result = RunVisionStepBase(paramList);
      return StepExecutionResult.CreateAutoResult(result.Passed, result.Details);
    }
    catch (Exception ex)
    {
      // A null response, a missing model, a closed server or bad parameters all end here as a
      // failed step result.
      return StepExecutionResult.CreateFailedResult(ex);
    }
  }

  protected virtual VisionStepResult RunVisionStepBase(StepExecutionInput paramList)
  {
    StepRunningOptions stepOptions = GetVisionStepParameters(paramList);
    VisionStepResult visionResult = GetVisionRunnerService().RunStep(stepOptions, 3);
    // A null result from the service is turned into an exception that names the process and step,
    // so the caller sees which vision step gave no answer.
    if (visionResult == null)
    {
      throw new InvalidOperationException($"Could not get a valid response for the vision step \"{stepOptions.ProcName}\":\"{stepOptions.VstepName}\".");
    }
    string? saveResultVariable = paramList.GetStepParameterValue("Save to Variable", false);
    // Saving is skipped when the value is null, whitespace or "-". Any other text is used as the
    // variable name.
    if (!string.IsNullOrWhiteSpace(saveResultVariable) && !string.Equals(saveResultVariable, _visionParamDefaultString))
    {
      AddResultToVariable(visionResult, saveResultVariable);
    }
    return visionResult;
  }

  protected virtual void AddResultToVariable(VisionStepResult visionStepResult, string variableToSave)
  {
    // The null-conditional chain turns a missing DetailedResult, Judgement or Value into null.
    // Null and whitespace are rejected alike, so an empty judgement is never stored.
    string? resultToAdd = visionStepResult?.DetailedResult?.Judgement?.Value?.ToString();
    if (string.IsNullOrWhiteSpace(resultToAdd))
    {
      throw new InvalidOperationException($"Cannot save vision data to variable \"{variableToSave}\". Vision content is null.");
    }
    VariableManager.AddVariable(variableToSave, resultToAdd);
  }

  protected virtual StepRunningOptions GetVisionStepParameters(StepExecutionInput paramList)
  {
    ArgumentNullException.ThrowIfNull(paramList, nameof(paramList));
    string currentModelName = GetCurrentModelName();
    // The "Step to Run" parameter holds the Step Name and Process Name columns. The null-forgiving
    // reads do not check them, so a missing column would go into the options as null.
    ITETestExecutiveDBModels.StepParameter visionData = paramList.GetStepParameter("Step to Run", true);
    string stepName = visionData.GetDataValue("Step Name")!;
    string procName = visionData.GetDataValue("Process Name")!;
    string useFiducialParamName = "Use Fiducial";
    bool useFiducialDefaultValue = false;
    string showImageParamName = "Show Image Window";
    bool showImageDefaultValue = true;
    // A missing "Use Fiducial" or "Show Image Window" only logs an error. The options then fall
    // back to false and true through GetStepParameterValueOrDefault.
    if (!paramList.ContainsParameter(useFiducialParamName))
    {
      Log.Error("Parameter named '{ParamName}' not found. Using default: {DefaultValue}", useFiducialParamName, useFiducialDefaultValue);
    }
    if (!paramList.ContainsParameter(showImageParamName))
    {
      Log.Error("Parameter named '{ParamName}' not found. Using default: {DefaultValue}", showImageParamName, showImageDefaultValue);
    }
    string useLastCaptureParamName = "Use Last Capture";
    // "Use Last Capture" is logged when missing, but unlike the others it is read below with
    // GetStepParameterValue<bool> rather than the OrDefault form, so no local default applies.
    if (!paramList.ContainsParameter(useLastCaptureParamName))
    {
      Log.Error("Parameter named '{ParamName}' not found.", useLastCaptureParamName);
    }
    // Nest comes from the base class and tells the service which nest the step targets. "Use Last
    // Fiducial Data" defaults to false with no log when absent.
    return new StepRunningOptions
    {
      Nest = Nest,
      VstepName = stepName,
      ProcName = procName,
      ModelName = currentModelName,
      UseLastCapture = paramList.GetStepParameterValue<bool>(useLastCaptureParamName, true),
      UseFiducial = paramList.GetStepParameterValueOrDefault(useFiducialParamName, useFiducialDefaultValue),
      ShowImage = paramList.GetStepParameterValueOrDefault(showImageParamName, showImageDefaultValue),
      UseLastFiducialData = paramList.GetStepParameterValueOrDefault("Use Last Fiducial Data", false)
    };
  }

  private string GetCurrentModelName()
  {
    // A missing current model and an empty model name both throw. This is why every options
    // builder can rely on a non-empty model name.
    var currentModel = ModelProvider.GetCurrentModel();
    if (currentModel is null)
    {
      throw new InvalidOperationException("Cannot find current model.");
    }
    var modelName = currentModel.Name;
    if (string.IsNullOrEmpty(modelName))
    {
      throw new InvalidOperationException("Model name is empty.");
    }
    return modelName;
  }

  public StepExecutionResult RunVisionCleanup(StepExecutionInput paramList)
  {
    try
    {
      // Cleanup and context update have no result to inspect. The step passes whenever the service
      // call returns without throwing.
      GetVisionRunnerService().Cleanup();
      return StepExecutionResult.CreatePassedResult("Cleanup applied successfully.");
    }
    catch (Exception ex)
    {
      return StepExecutionResult.CreateFailedResult(ex);
    }
  }

  public StepExecutionResult UpdateVisionContext(StepExecutionInput paramList)
  {
    try
    {
      GetVisionRunnerService().UpdateContext();
      return StepExecutionResult.CreatePassedResult("Context update applied successfully.");
    }
    catch (Exception ex)
    {
      return StepExecutionResult.CreateFailedResult(ex);
    }
  }

  public StepExecutionResult OverwriteImageCapture(StepExecutionInput paramList)
  {
    try
    {
      var runner = GetVisionRunnerService();
      var parameters = GenerateImagePasteOptions(paramList);
      // Unlike the cleanup handlers, the pass flag here follows the service's Passed value, and
      // the message is chosen from it.
      var result = runner.PasteImage(parameters);
      var isPassed = result.Passed;
      var message = isPassed ? "Image written successfully" : "Failed overwriting image";
      return StepExecutionResult.CreateAutoResult(isPassed, message);
    }
    catch (Exception ex)
    {
      return StepExecutionResult.CreateFailedResult(ex);
    }
  }

  public StepExecutionResult SaveImageToHistory(StepExecutionInput paramList)
  {
    try
    {
      var runner = GetVisionRunnerService();
      var parameters = GenerateImageToHistoryOptions(paramList);
      var result = runner.PasteImageToHistory(parameters);
      var isPassed = result.Passed;
      var message = isPassed ? "Image saved in history folder" : "Failed saving image to history folder";
      return StepExecutionResult.CreateAutoResult(isPassed, message);
    }
    catch (Exception ex)
    {
      return StepExecutionResult.CreateFailedResult(ex);
    }
  }

  private StepRunningOptions GenerateImagePasteOptions(StepExecutionInput paramList)
  {
    var modelName = GetCurrentModelName();
    // Both "From" and "To" are fetched before either is checked. Each must have a non-empty
    // Process Name. For example, From "A" and To "B" give ImagePasteProps("A", "B").
    var fromStepParam = paramList.GetStepParameter("From", true);
    var toStepParam = paramList.GetStepParameter("To", true);
    var fromName = fromStepParam.GetDataValue("Process Name");
    if (string.IsNullOrEmpty(fromName))
    {
      throw new InvalidOperationException("'Process Name' column content is not valid from 'From' parameter");
    }
    var toName = toStepParam.GetDataValue("Process Name");
    if (string.IsNullOrEmpty(toName))
    {
      throw new InvalidOperationException("'Process Name' column content is not valid from 'To' parameter");
    }
    var paste = new ImagePasteProps(fromName, toName);
    return StepRunningOptions.CreateImagePasteOptions(modelName, paste, this.Nest);
  }

  private StepRunningOptions GenerateImageToHistoryOptions(StepExecutionInput paramList)
  {
    var modelName = GetCurrentModelName();
    var fromStepParam = paramList.GetStepParameter("From", true);
    var fromName = fromStepParam.GetDataValue("Process Name");
    // Without "Explicit Folder Name" the folder is an empty string. The process name is checked
    // only after this read.
    var folderName = paramList.GetStepParameterValueOrDefault<string>("Explicit Folder Name", string.Empty);
    if (string.IsNullOrEmpty(fromName))
    {
      throw new InvalidOperationException("'Process Name' column content is not valid from 'From' parameter");
    }
    // "Max Images Count" defaults to 1000, and the history format is always JpgAndDat whatever the
    // step parameters say.
    var maximumHistoryPictures = paramList.GetStepParameterValueOrDefault<int>("Max Images Count", 1000);
    var format = ImageHistoryPasteFormat.JpgAndDat;
    var paste = new ImageToHistoryProps(fromName, maximumHistoryPictures, format, folderName);
    return StepRunningOptions.CreateImageToHistoryOptions(modelName, paste, this.Nest);
  }

  protected VisionRunnerService GetVisionRunnerService()
  {
    // The ?? throw covers a service that was never registered. The IsOpen check then rejects a
    // registered but closed server before any call is made.
    var runnerService = this.ServiceManager.GetRegisteredService<VisionRunnerService>() ?? throw new InvalidOperationException("Vision service is not properly added.");
    if (runnerService.IsOpen == false)
    {
      throw new InvalidOperationException("Vision server is not open.");
    }
    return runnerService;
  }

  /// <summary>
  /// Each constant's value is its own identifier through nameof. Renaming a constant therefore
  /// changes the name that steps must use to call the method.
  /// </summary>
  public static class MethodNames
  {
    public const string RunVisionStep = nameof(RunVisionStep);
    public const string RunVisionCleanup = nameof(RunVisionCleanup);
    public const string UpdateVisionContext = nameof(UpdateVisionContext);
    public const string OverwriteImageCapture = nameof(OverwriteImageCapture);
    public const string SaveImageToHistory = nameof(SaveImageToHistory);
  }
}
