// Stand-in for the IDEA Test Executive's API.
using IDEA.TestExecutive.DB.Models;

namespace IDEA.TestExecutive.Core.Models.Tests;

public class StepExecutionInput(IEnumerable<StepParameter> parameters)
{
  public bool ContainsParameter(string name) => parameters.Any(p => p.Name == name);

  public StepParameter GetStepParameter(string name, bool required)
  {
    var parameter = parameters.FirstOrDefault(p => p.Name == name);
    return parameter is null && required ? throw new ArgumentException($"Missing step parameter {name}.") : parameter!;
  }

  public string? GetStepParameterValue(string name, bool required) => GetStepParameter(name, required)?.Value;

  public T GetStepParameterValue<T>(string name, bool required)
    => (T)Convert.ChangeType(GetStepParameterValue(name, required), typeof(T))!;

  public T GetStepParameterValueOrDefault<T>(string name, T defaultValue)
    => ContainsParameter(name) ? GetStepParameterValue<T>(name, true) : defaultValue;
}

public record StepExecutionResult(bool Passed, string Message)
{
  public static StepExecutionResult CreateAutoResult(bool passed, string message) => new(passed, message);

  public static StepExecutionResult CreatePassedResult(string message) => new(true, message);

  public static StepExecutionResult CreateFailedResult(Exception ex) => new(false, ex.Message);
}
