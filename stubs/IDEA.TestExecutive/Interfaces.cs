// Stand-in for the IDEA Test Executive's API.
using IDEA.TestExecutive.Core.Models;

namespace IDEA.TestExecutive.Core.Interfaces;

public interface IExplicitTestMethods
{
  IEnumerable<TestMethodRegistration> GetTestMethodRegistrations();
}

public interface ITestPackageDescriptor
{
  Type PackageType { get; }
  object Instance { get; }
}
