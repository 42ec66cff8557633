/*
 * Actions that run one assembly's tests through a shared event listener and a given ordering
 * strategy, plus the factory that creates them.
 */
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.TeamCity.NUnitCommon.Arguments;
using JetBrains.Container;

namespace JetBrains.TeamCity.NUnitLauncher
{
  public class RunTestAction : TryOneAssemblyTest
  { 
    private readonly NUnitEventListener myListener;
    private readonly ITestOrderingStrategy myStrategy;
    private readonly bool myIsRecentTestMode;

    public RunTestAction(ITextMessage message, IBuildStatusServiceMessage errorReporter,
      ITestRunArguments testRunArguments, NUnitEventListener listener, AssemblyTest test, ITestOrderingStrategy strategy, bool isRecentTestMode
      ) : base(message, errorReporter, testRunArguments, test)
    {
      myListener = listener;
      myIsRecentTestMode = isRecentTestMode;
      myStrategy = strategy;
    }

    /// <summary>
    /// The using block limits recent-test mode to the run and disposes the scope even if Run
    /// throws. This method always returns 0 and does not count failures.
    /// </summary>
    protected override int Action(AssemblyTest test)
    {
      using (myListener.RecentTestMode(myIsRecentTestMode))
      {
        test.Run(myListener, myStrategy);
      }
      
      return 0;
    }
  }
  
  [ComponentImplementation]
  public class RunTestActionFactory: ActionFactoryBase
  {
    private readonly NUnitEventListener myListener;

    public RunTestActionFactory(ITextMessage message, IBuildStatusServiceMessage errorReporter,
      ITestRunArguments testArgs, NUnitEventListener listener
    ) : base(message, testArgs, errorReporter)
    {
      myListener = listener;
    }

    /// <summary>
    /// All actions share one listener, while the strategy and mode are chosen per call.
    /// </summary>
    public RunTestAction Create(AssemblyTest test, ITestOrderingStrategy strategy, bool isRecentTestMode)
    {
      return new RunTestAction(myMessage, myErrorReporter, myTestArgs, myListener, test, strategy, isRecentTestMode);
    }
  }
}
