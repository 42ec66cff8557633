/*
 * Receives NUnit test and suite events and writes them as open/close blocks to the test log. A
 * subclass classifies each finished test, and that result decides whether an ignored or problem
 * message is written before the block closes. Run failures and unhandled exceptions go to the text
 * log as errors, and test output is copied to the console. RecentTestMode hands out a disposable
 * scope that marks the start and end of the recently-failed pass.
 */
using System;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.TeamCity.NUnitLauncher;
using JetBrains.TeamCity.Utils;
using NUnit.Core;

namespace JetBrains.TeamCity.NUnitCommon
{
  /// <summary>
  /// Extra listeners; this product has none.
  /// </summary>
  public interface ITestListener
  {
  }

  public interface INUnitEventListener
  {
  }

  /// <summary>
  /// Turns NUnit's events, called from the test AppDomain, into TeamCity test messages.
  /// </summary>
  public abstract class NUnitEventListenerBase : EternalMarshalByRef
  {
    [NotNull] private readonly ITestMessage myLogger;
    [NotNull] private readonly ITextMessage myMessage;

    protected NUnitEventListenerBase([NotNull] ITestMessage logger, [NotNull] ITextMessage message, [NotNull] ITestListener[] extra)
    {
      myLogger = logger;
      myMessage = message;
    }

    /// <summary>
    /// Subclasses map an NUnit result to an outcome. Only Ignored, Failed and Error add a message
    /// before the test block is closed.
    /// </summary>
    protected abstract TestRunResult ProcessTestResult([NotNull] TestResult result);

    /// <summary>
    /// By default the problem text is NUnit's own message. Overrides can replace it.
    /// </summary>
    [CanBeNull]
    protected virtual string CreateTestProblemMessage([NotNull] TestResult result)
    {
      return result.Message;
    }

    /// <summary>
    /// Says in the build log when the pass of recently failed tests starts and ends.
    /// </summary>
    [NotNull]
    public IDisposable RecentTestMode(bool isRecentTestMode)
    {
      // When the mode is off, the scope gets a null writer and stays silent, so callers can wrap
      // both passes in the same using statement.
      return new RecentTestModeScope(isRecentTestMode ? myMessage : null);
    }

    protected void TestStarted([NotNull] string testName)
    {
      myLogger.OpenTestBlock(DateTime.Now, testName);
    }

    protected void TestFinished([NotNull] TestResult result)
    {
      // The outcome only adds an ignored or problem message. CloseTestBlock below runs for every
      // outcome, including Success and any unlisted value.
      switch (ProcessTestResult(result))
      {
        case TestRunResult.Ignored:
          myLogger.TestIgnoredMessage(DateTime.Now, result.FullName, result.Message);
          break;
        case TestRunResult.Failed:
        case TestRunResult.Error:
          myLogger.TestProblemMessage(DateTime.Now, result.FullName, CreateTestProblemMessage(result), result.StackTrace);
          break;
      }
      // Each test block is closed under the result's full name, after any message for that test.
      myLogger.CloseTestBlock(DateTime.Now, result.FullName);
    }

    protected void SuiteStarted([NotNull] string suiteName)
    {
      myLogger.OpenTestSuiteBlock(DateTime.Now, suiteName);
    }

    protected void SuiteFinished([NotNull] string suiteName, [NotNull] TestResult result)
    {
      myLogger.CloseTestSuiteBlock(DateTime.Now, suiteName);
    }

    /// <summary>
    /// Run start and successful run end write nothing. Only a run that ends with an exception is
    /// reported.
    /// </summary>
    public void RunStarted(string name, int testCount)
    {
    }

    public void RunFinished(TestResult result)
    {
    }

    public void RunFinished(Exception exception)
    {
      // The exception message goes into the summary line, and the full formatted exception is
      // passed as the details.
      myMessage.ErrorMessage(DateTime.Now, "Test run failed: " + exception.Message, ExceptionFormatter.FormatExceptionWithMessage(exception));
    }

    public void UnhandledException(Exception exception)
    {
      myMessage.ErrorMessage(DateTime.Now, "Unhandled exception: " + exception.Message, ExceptionFormatter.FormatExceptionWithMessage(exception));
    }

    public void TestOutput(TestOutput testOutput)
    {
      // Test output is written to the console exactly as received, with no message wrapping.
      Console.Out.Write(testOutput.Text);
    }

    /// <summary>
    /// Writes the start line when constructed and the end line when disposed. A null writer makes
    /// both steps silent.
    /// </summary>
    private class RecentTestModeScope : IDisposable
    {
      [CanBeNull] private readonly ITextMessage myMessage;

      public RecentTestModeScope([CanBeNull] ITextMessage message)
      {
        myMessage = message;
        if (myMessage != null)
          myMessage.Message(DateTime.Now, "Running recently failed tests first", Status.NORMAL);
      }

      public void Dispose()
      {
        if (myMessage != null)
          myMessage.Message(DateTime.Now, "Recently failed tests finished", Status.NORMAL);
      }
    }
  }
}
