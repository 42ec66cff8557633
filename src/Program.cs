/*
 * Builds a component container, registers the parsed command line, a service message writer, agent
 * parameters and the component types found in this assembly, then resolves the test runner and
 * returns its result as the process exit code.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.TeamCity.NUnitCommon;
using JetBrains.TeamCity.NUnitCommon.Arguments;
using JetBrains.TeamCity.Utils;

namespace JetBrains.TeamCity.NUnitLauncher
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      var container = new ComponentContainer();
      container.RegisterComponent(new TestRunArguments(args));
      container.RegisterComponent(new ServiceMessageWriter());
      container.RegisterComponent(new AgentParameters());
      container.RegisterComponentTypes(typeof(Program).Assembly);
      return ((ITestRunner) container.GetComponent(typeof(ITestRunner))).Run();
    }
  }
}
