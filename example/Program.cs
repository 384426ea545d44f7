// Does the IDEA Test Executive's part: sets up the package and runs a sequence.
using System.Text.Json;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.DB.Models;
using VisionRunner.Services;
using VisionRunner.Tests;

// args[0] is the path of a JSON sequence file, and its property names must match the record
// members (Host, Port, Model, Nest, Steps) exactly, since the default serializer options are
// case-sensitive.
var sequence = JsonSerializer.Deserialize<Sequence>(File.ReadAllText(args[0]))!;
var service = new VisionRunnerService();
// The connection is opened before the service goes to the package, because every service command
// writes through the streams that Open creates.
service.Open(sequence.Host, sequence.Port);
var package = new VisionTestMethods { Nest = sequence.Nest };
package.ModelProvider.CurrentModel = new Model(sequence.Model);
package.ServiceManager.Add(service);
var descriptor = package.GetTestMethodPackageDescriptor();
// The cast requires the descriptor's instance to implement IExplicitTestMethods, and ToDictionary
// throws if two registrations share a name.
var methods = ((IExplicitTestMethods)descriptor.Instance).GetTestMethodRegistrations().ToDictionary(r => r.Name, r => r.Method);
Console.WriteLine($"Package {descriptor.PackageType.FullName}: {string.Join(", ", methods.Keys)}");
foreach (var step in sequence.Steps)
{
  // A step whose method name is not registered throws KeyNotFoundException and ends the whole run.
  var result = methods[step.Method](new StepExecutionInput(step.Parameters));
  Console.WriteLine($"{step.Method}: {(result.Passed ? "PASS" : "FAIL")} {result.Message}");
}
// VariableManager enumerates as key/value pairs, so each variable prints as [name, value].
Console.WriteLine($"Variables: {string.Join(", ", package.VariableManager)}");

record Sequence(string Host, int Port, string Model, int Nest, List<Step> Steps);

record Step(string Method, List<StepParameter> Parameters);
