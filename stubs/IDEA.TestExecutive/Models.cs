// Stand-in for the IDEA Test Executive's API.
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.DB.Models;

namespace IDEA.TestExecutive.Core.Models;

public abstract class TestMethodPackageBase
{
  public int Nest { get; set; }
  public VariableManager VariableManager { get; } = new();
  public ModelProvider ModelProvider { get; } = new();
  public ServiceManager ServiceManager { get; } = new();

  public abstract ITestPackageDescriptor GetTestMethodPackageDescriptor();
}

public record TestMethodRegistration(string Name, Func<StepExecutionInput, StepExecutionResult> Method);

public record TestPackageDescriptor(Type PackageType, object Instance) : ITestPackageDescriptor;

public class VariableManager : Dictionary<string, string>
{
  public void AddVariable(string name, string value) => this[name] = value;
}

public class ModelProvider
{
  public Model? CurrentModel { get; set; }

  public Model? GetCurrentModel() => CurrentModel;
}

public class ServiceManager : List<object>
{
  public T? GetRegisteredService<T>() where T : class => this.OfType<T>().FirstOrDefault();
}
