/*
 * Declares the contracts the launcher uses for running NUnit tests. A strategy decides which test
 * classes run. A runner provider prepares the test AppDomain, loads and runs an assembly, and
 * merges or transfers results. A formatter writes a result through a set of NUnitFormatter
 * instances.
 */
using System;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.TeamCity.NUnitCommon.NUnit;
using JetBrains.TeamCity.Utils;
using NUnit.Core;

namespace JetBrains.TeamCity.NUnitLauncher
{
  public interface ITestOrderingStrategy

  {
    /// <summary>
    /// Gets the full name of a test class and returns whether that class should run.
    /// </summary>
    bool RunClass([NotNull] string name);

    bool IsEmpty { get; }
    ITestOrderingStrategy ForAllOtherTests();
  }

  public interface INUnitRunnerProvider
  {
    [NotNull]
    System.Type TestRunnerType { get; }

    void SetUpDomain([NotNull] AppDomain domain);

    void LoadTest([NotNull] string testAssembly, [CanBeNull] string testName, [NotNull] TestRunner runner);

    /// <summary>
    /// A null or empty strategy means no class restriction is applied. The category arguments in
    /// testElement still filter the run.
    /// </summary>
    [NotNull]
    TestResult Run([NotNull] TestRunner runner,
      [NotNull] EventListener logger,
      [NotNull] NUnitTestArguments testElement,
      [CanBeNull] ITestOrderingStrategy info);

    /// <summary>
    /// Combines the results of separate runs, for example of several assemblies, into the array
    /// that is reported.
    /// </summary>
    [NotNull]
    TestResult[] MergeResults([NotNull] TestResult[] results);

    [NotNull]
    TestResult CopyToLocalDomain(TestResult fromTestsDomain);

  }

  public interface IFormatter  
  {
    void FormatResult([NotNull]NUnitTestArguments testElement, [NotNull]TestResult result, [NotNull]NUnitFormatter[] formatters);
  }

  public enum TestRunResult
  {
    Success,
    Failed,
    Ignored,
    Error
  }
}
