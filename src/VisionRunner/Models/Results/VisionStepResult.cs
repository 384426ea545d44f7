/*
 * The vision server's reply, read from one JSON line per command.
 */
using IDEA.Vision.Models;

namespace VisionRunner.Models.Results;

public record VisionStepResult(bool Passed, string Details, VisionDetailedResult? DetailedResult);
