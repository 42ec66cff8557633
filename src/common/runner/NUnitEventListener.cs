/*
 * Adapts NUnit EventListener callbacks to the base listener by passing each test's full name. It
 * also maps every NUnit TestResult to a TestRunResult. Problem messages get a prefix that says
 * where the failure happened.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.TeamCity.NUnitCommon;
using log4net;
using NUnit.Core;

namespace JetBrains.TeamCity.NUnitLauncher
{
  [Serializable]
  [ComponentImplementation]
  public class NUnitEventListener: NUnitEventListenerBase, EventListener, INUnitEventListener
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public NUnitEventListener(ITestMessage logger, ITextMessage message, ITestListener[] extra): base(logger, message, extra)
    {
    }

    /// <summary>
    /// Tests that are not runnable, skipped or ignored are judged first: Success or Ignored becomes
    /// Ignored, and anything else becomes Error. For runnable tests, Success maps to Success, Error
    /// to Failed, and a Failure in SetUp to Ignored. Everything else ends in the last line: a Child
    /// failure counts as Success, while a Failure in the test itself counts as Error.
    /// </summary>
    protected override TestRunResult ProcessTestResult(TestResult result)
    {
      LOG.DebugFormat("TestFinished: ResultState:{0}, RunState:{1}, FailureSite:{2}, message:{3}, stacktrace:{4}, name:{5}, description:{6}",
                      result.ResultState, result.Test.RunState, result.FailureSite, result.Message, result.StackTrace, 
                      result.Name, result.Description);

      switch (result.Test.RunState)
      {
        case RunState.NotRunnable:
        case RunState.Skipped:
        case RunState.Ignored:
          return result.ResultState == ResultState.Success || result.ResultState == ResultState.Ignored ? TestRunResult.Ignored : TestRunResult.Error;
      }

      switch (result.ResultState)
      {
        case ResultState.Success:
          return TestRunResult.Success;
        case ResultState.Error:
          return TestRunResult.Failed;
        case ResultState.Failure:
          if (result.FailureSite == FailureSite.SetUp)
            return TestRunResult.Ignored;
          break;
      }

      return result.FailureSite == FailureSite.Child ? TestRunResult.Success : TestRunResult.Error;
    }

    /// <summary>
    /// For a TearDown failure with base message "X", the problem message becomes "TearDown method
    /// failed. X".
    /// </summary>
    private static string CreateExtraMessage(TestResult result)
    {
      switch (result.FailureSite)
      {
        case FailureSite.SetUp:
          return "SetUp method failed. ";
        case FailureSite.TearDown:
          return "TearDown method failed. ";
        case FailureSite.Child:
          return "Test(s) failed. ";
        default: return String.Empty;
      }
    }

    protected override string CreateTestProblemMessage(TestResult result)
    {
      return CreateExtraMessage(result) + base.CreateTestProblemMessage(result);
    }

#region NUnit Event Listener implementation

    public void TestStarted(TestName testName)
    {
      base.TestStarted(testName.FullName);
    }

    public void TestFinished(TestResult result)
    {
      base.TestFinished(result);
    }

    public void SuiteStarted(TestName testName)
    {
      base.SuiteStarted(testName.FullName);
    }

    public void SuiteFinished(TestResult result)
    {
      // NUnit passes only the result here, so the suite name is read from the result's test.
      SuiteFinished(result.Test.TestName.FullName, result);
    }
#endregion
  }
}
