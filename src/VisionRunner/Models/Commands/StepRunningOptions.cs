/*
 * Holds the options for one command sent to the vision server. VisionRunnerService serializes them
 * as JSON. The two factory methods set only the model name, the nest and one paste block, and
 * leave every other property at its default.
 */
using IDEA.Vision.Models;

namespace VisionRunner.Models.Commands;

public class StepRunningOptions
{
  public int Nest { get; set; }
  public string? ModelName { get; set; }
  public string? ProcName { get; set; }
  public string? VstepName { get; set; }
  public bool UseLastCapture { get; set; }
  public bool UseFiducial { get; set; }
  public bool ShowImage { get; set; }
  public bool UseLastFiducialData { get; set; }
  public ImagePasteProps? ImagePaste { get; set; }
  public ImageToHistoryProps? ImageToHistory { get; set; }

  public static StepRunningOptions CreateImagePasteOptions(string modelName, ImagePasteProps imagePaste, int nest)
    => new() { ModelName = modelName, ImagePaste = imagePaste, Nest = nest };

  public static StepRunningOptions CreateImageToHistoryOptions(string modelName, ImageToHistoryProps imageToHistory, int nest)
    => new() { ModelName = modelName, ImageToHistory = imageToHistory, Nest = nest };
}
