/*
 * Runs one test assembly in a test domain created for that run and keeps every run's result for
 * later merging. TryOneAssemblyTest wraps an action on an assembly. Any exception other than
 * BuildException becomes a logged error, a failed build status and a count of 1, so the remaining
 * assemblies still run. ForAllOtherOrderingStrategy selects the fixtures that an earlier pass did
 * not run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.TeamCity.NUnitCommon.Arguments;
using JetBrains.TeamCity.NUnitCommon.NUnit;
using JetBrains.TeamCity.Utils;
using NUnit.Core;

namespace JetBrains.TeamCity.NUnitLauncher
{
  /// <summary>
  /// One test assembly: each run loads it into an AppDomain of its own; the results of all runs are merged.
  /// </summary>
  public class AssemblyTest
  {
    [NotNull] private readonly INUnitRunnerProvider myProvider;
    [NotNull] private readonly ITextMessage myMessage;
    [NotNull] private readonly ITestMessage myTestMessage;
    [NotNull] private readonly IAgentUtil myUtil;
    /// <summary>
    /// Gets one entry per Run call and is never cleared, so both passes' results are kept.
    /// </summary>
    [NotNull] private readonly List<TestResult> myResults = new List<TestResult>();

    public AssemblyTest([NotNull] NUnitTestArguments testElement, [NotNull] INUnitRunnerProvider provider,
      [NotNull] ITextMessage message, [NotNull] ITestMessage testMessage, [NotNull] IAgentUtil util)
    {
      TestElement = testElement;
      myProvider = provider;
      myMessage = message;
      myTestMessage = testMessage;
      myUtil = util;
    }

    [NotNull]
    public NUnitTestArguments TestElement { get; private set; }

    [NotNull]
    public string AssemblyFile
    {
      get { return TestElement.AssemblyFile; }
    }

    [NotNull]
    public TestResult[] TestResults
    {
      // The stored results are merged again on every access.
      get { return myProvider.MergeResults(myResults.ToArray()); }
    }

    public void Run([NotNull] EventListener listener, [NotNull] ITestOrderingStrategy strategy)
    {
      var assemblyFile = new FileInfo(AssemblyFile);
      // The config path is the assembly path with ".config" appended, for example
      // "Tests.dll.config". It is passed whether or not the file exists.
      var configFile = new FileInfo(assemblyFile.FullName + ".config");
      using (var domain = new NUnitTestDomain(assemblyFile, configFile, myMessage, myTestMessage, myUtil))
      {
        // The order matters: the domain is set up, then a runner of the provider's type is created
        // in it, then the assembly is loaded, and only then run.
        myProvider.SetUpDomain(domain.Domain);
        TestRunner runner = domain.CreateTestRunner(myProvider.TestRunnerType);
        myProvider.LoadTest(assemblyFile.FullName, null, runner);
        // The result passes through CopyToLocalDomain inside the using block, before the test
        // domain is disposed.
        myResults.Add(myProvider.CopyToLocalDomain(myProvider.Run(runner, listener, TestElement, strategy)));
      }
    }
  }

  /// <summary>
  /// An action on one test assembly: a failure of it fails that assembly, a <see cref="BuildException"/> stops the run.
  /// </summary>
  public abstract class TryOneAssemblyTest
  {
    [NotNull] protected readonly ITextMessage myMessage;
    [NotNull] protected readonly ITestRunArguments myTestRunArguments;
    [NotNull] private readonly IBuildStatusServiceMessage myErrorReporter;
    [NotNull] private readonly AssemblyTest myTest;

    protected TryOneAssemblyTest([NotNull] ITextMessage message, [NotNull] IBuildStatusServiceMessage errorReporter,
      [NotNull] ITestRunArguments testRunArguments, [NotNull] AssemblyTest test)
    {
      myMessage = message;
      myErrorReporter = errorReporter;
      myTestRunArguments = testRunArguments;
      myTest = test;
    }

    /// <returns>the number of failures</returns>
    protected abstract int Action([NotNull] AssemblyTest test);

    /// <returns>the number of failures</returns>
    public int Run()
    {
      try
      {
        return Action(myTest);
      }
      catch (BuildException)
      {
        throw;
      }
      catch (Exception e)
      {
        // Any other exception is reported twice, as an error message with the formatted exception
        // and as a failed build status, and then counts as a single failure.
        string message = "Failed to run tests from " + myTest.AssemblyFile + ": " + e.Message;
        myMessage.ErrorMessage(DateTime.Now, message, ExceptionFormatter.FormatExceptionWithMessage(e));
        myErrorReporter.FailureBuildStatus(DateTime.Now, message);
        return 1;
      }
    }
  }

  public abstract class ActionFactoryBase
  {
    [NotNull] protected readonly ITextMessage myMessage;
    [NotNull] protected readonly ITestRunArguments myTestArgs;
    [NotNull] protected readonly IBuildStatusServiceMessage myErrorReporter;

    protected ActionFactoryBase([NotNull] ITextMessage message, [NotNull] ITestRunArguments testArgs, [NotNull] IBuildStatusServiceMessage errorReporter)
    {
      myMessage = message;
      myTestArgs = testArgs;
      myErrorReporter = errorReporter;
    }
  }

  /// <summary>
  /// After the pass of recently failed tests: every fixture that pass did not run.
  /// </summary>
  [Serializable]
  public class ForAllOtherOrderingStrategy : ITestOrderingStrategy
  {
    [NotNull] private readonly ArrayList myRunnedTests;

    public ForAllOtherOrderingStrategy([NotNull] ArrayList runnedTests)
    {
      myRunnedTests = runnedTests;
    }

    public bool RunClass(string name)
    {
      // Matching is exact, by ArrayList equality, unlike the prefix matching in TestNamesSet.
      return !myRunnedTests.Contains(name);
    }

    public bool IsEmpty
    {
      // True when no test was recorded as run.
      get { return myRunnedTests.Count == 0; }
    }

    public ITestOrderingStrategy ForAllOtherTests()
    {
      // Asking again returns this same instance.
      return this;
    }
  }
}
