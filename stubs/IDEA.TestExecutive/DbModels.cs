// Stand-in for the IDEA Test Executive's API.
namespace IDEA.TestExecutive.DB.Models;

public record StepParameter(string Name, string? Value = null, Dictionary<string, string>? Data = null)
{
  public string? GetDataValue(string column) => Data?.GetValueOrDefault(column);
}

public record Model(string Name);
