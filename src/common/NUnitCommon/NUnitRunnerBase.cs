/*
 * Runs every test assembly in up to two passes and sums the failure counts of the run and
 * result-processing actions into one pass/fail answer. A non-empty ordering strategy triggers a
 * first pass over all assemblies. A second pass then uses the strategy's complement, and result
 * processing follows each assembly's second run. TestNamesSet checks whether a fixture name
 * belongs to a list of test names.
 */
using System.Collections;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.TeamCity.NUnitCommon.NUnit;
using JetBrains.TeamCity.NUnitLauncher;
using JetBrains.TeamCity.Utils;

namespace JetBrains.TeamCity.NUnitCommon
{
  public interface ITestRunner
  {
    int Run();
  }

  public interface IPlugableTestRunner
  {
  }

  public interface IProcessTestRunner
  {
  }

  /// <summary>
  /// Runs every test assembly, recently failed tests first when the build asks for it, then processes the results.
  /// </summary>
  [ComponentImplementation]
  public class NUnitRunnerBase
  {
    [NotNull] private readonly NUnitArguments myArguments;
    [NotNull] private readonly INUnitRunnerProvider myProvider;
    [NotNull] private readonly RunTestActionFactory myRunTestActionFactory;
    [NotNull] private readonly ProcessResultActionFactory myProcessResultActionFactory;
    [NotNull] private readonly ITestOrderingStrategy myStrategy;
    [NotNull] private readonly ITextMessage myMessage;
    [NotNull] private readonly ITestMessage myTestMessage;
    [NotNull] private readonly IAgentUtil myUtil;

    public NUnitRunnerBase(NUnitArguments arguments, INUnitRunnerProvider provider,
      RunTestActionFactory runTestActionFactory, ProcessResultActionFactory processResultActionFactory,
      ITestOrderingStrategy strategy, ITextMessage message, ITestMessage testMessage, IAgentUtil util)
    {
      myArguments = arguments;
      myProvider = provider;
      myRunTestActionFactory = runTestActionFactory;
      myProcessResultActionFactory = processResultActionFactory;
      myStrategy = strategy;
      myMessage = message;
      myTestMessage = testMessage;
      myUtil = util;
    }

    /// <returns>true when all tests passed</returns>
    public bool Run()
    {
      // One AssemblyTest is created per assembly and reused by both passes, so its results from
      // both passes accumulate in the same object.
      AssemblyTest[] tests = myArguments.TestElements
        .Select(element => new AssemblyTest(element, myProvider, myMessage, myTestMessage, myUtil)).ToArray();

      int failed = 0;
      ITestOrderingStrategy strategy = myStrategy;
      // When the strategy lists tests, they run first across all assemblies with the recent flag
      // set. The strategy is then replaced by its complement so the second pass skips them.
      if (!myStrategy.IsEmpty)
      {
        foreach (AssemblyTest test in tests)
          failed += myRunTestActionFactory.Create(test, myStrategy, true).Run();
        strategy = myStrategy.ForAllOtherTests();
      }

      // Results are processed right after each assembly's final run, when that assembly's results
      // from both passes are present.
      foreach (AssemblyTest test in tests)
      {
        failed += myRunTestActionFactory.Create(test, strategy, false).Run();
        failed += myProcessResultActionFactory.Create(test).Run();
      }
      // Every action returns a failure count. For example, one assembly whose run action throws
      // adds 1, which makes the result false.
      return failed == 0;
    }
  }

  /// <summary>
  /// Test names; a fixture is in the set when it or one of its tests is listed.
  /// </summary>
  public class TestNamesSet
  {
    [NotNull] private readonly ArrayList myNames;

    public TestNamesSet([NotNull] ArrayList names)
    {
      myNames = names;
    }

    public bool IsEmpty
    {
      get { return myNames.Count == 0; }
    }

    public bool Contains([NotNull] string fixtureName)
    {
      // A trailing dot is added so "A.B" matches "A.B" and "A.B.Test1" but not "A.BC.Test".
      // Because of this, a list holding "A.B.Test1" also contains "A".
      return myNames.Cast<string>().Any(name => name == fixtureName || name.StartsWith(fixtureName + "."));
    }
  }
}
