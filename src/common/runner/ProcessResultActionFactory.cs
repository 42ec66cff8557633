/*
 * Post-run step for one assembly. Each TestResult goes to the configured formatters, and each
 * failing result is counted. A failure either ends the whole run or is reported as a warning,
 * depending on the halt flags. The factory holds the shared services and builds one action per
 * AssemblyTest.
 */
using System;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.TeamCity.NUnitCommon;
using JetBrains.TeamCity.NUnitCommon.Arguments;
using JetBrains.TeamCity.NUnitCommon.NUnit;
using NUnit.Core;
using JetBrains.Container;
using log4net;

namespace JetBrains.TeamCity.NUnitLauncher
{
  public class ProcessResultAction : TryOneAssemblyTest
  {
    private readonly IFormatter myFormatter;
    private readonly NUnitArguments myNUnitArguments;
    private static readonly ILog LOG = LogManager.GetLogger(typeof(NUnitRunnerBase));

    public ProcessResultAction(ITextMessage message, IBuildStatusServiceMessage errorReporter, 
      ITestRunArguments testRunArguments,
      IFormatter formatter, NUnitArguments nUnitArguments,
      AssemblyTest test)
      : base(message, errorReporter, testRunArguments, test)
    {
      myFormatter = formatter;
      myNUnitArguments = nUnitArguments;
    }

    /// <summary>
    /// Each failing result adds 1 to the total. For example, three results with two failures return
    /// 2. An exception from a halting failure stops the loop.
    /// </summary>
    protected override int Action(AssemblyTest test)
    {
      int errCode = 0;
      foreach (TestResult res in test.TestResults)
        errCode += ProcessTestResult(test.AssemblyFile, test.TestElement, res);
      
      return errCode;
    }

    private int ProcessTestResult(string testAssembly, NUnitTestArguments testElement, TestResult result)
    {
      int failed = 0;

      if (result == null)
        LOG.Debug("Tests finished: returned null result");
      else
        LOG.DebugFormat("Tests finished: {0}, executed {1}, stacktrace {2}, failed {3}", result, result.Executed,
                        result.StackTrace, result.IsFailure);

      // Formatting runs before the failure check, so reports are still written when the run is
      // then halted.
      myFormatter.FormatResult(testElement, result, myNUnitArguments.Formatters);

      if (result == null || result.IsFailure)
      {
        LOG.InfoFormat("result == null || result.IsFailure for {0}", testAssembly);
        // A null result is only logged and is not counted as a failure.
        if (result != null)
        {
          failed = failed + 1;
          // Either the per-assembly HaltOnFailure or the global HaltOnFirstFailure flag stops the
          // run. The BuildException propagates out of Action.
          if (testElement.HaltOnFailure || myTestRunArguments.HaltOnFirstFailure)
          {
            string message = string.Format("Some tests has failed in {0}, tests run terminated. {1}", testAssembly, result.Message);
            LOG.Info(message);
            throw new BuildException(message);
          }
          else
          {
            string message = string.Format("Some tests has failed in {0}, tests run continued. {1}", testAssembly, result.Message);
            LOG.Info(message);
            myMessage.Message(DateTime.Now, message, Status.WARNING);
          }
        } else
        {
          LOG.InfoFormat("No test result has been returned from NUnit");
        }
      }
      return failed;
    }
  }

  [ComponentImplementation]
  public class ProcessResultActionFactory: ActionFactoryBase
  {
    private readonly IFormatter myFormatter;
    private readonly NUnitArguments myNUnitArgs;
    
    public ProcessResultActionFactory(ITextMessage message, IBuildStatusServiceMessage errorReporter, 
      ITestRunArguments testArgs, IFormatter formatter, NUnitArguments nUnitArgs

      ) : base(message, testArgs, errorReporter)
    {
      myFormatter = formatter;
      myNUnitArgs = nUnitArgs;
    }

    /// <summary>
    /// Each call builds a new action that shares the factory's formatter and arguments.
    /// </summary>
    public ProcessResultAction Create(AssemblyTest test)
    {
      return new ProcessResultAction(myMessage, myErrorReporter, myTestArgs,  myFormatter, myNUnitArgs, test);
    }
  }
}
