/*
 * Decides which test classes run in a first "risk group" pass. The candidate names come from build
 * parameters read by TestOrderingInfoImpl. SimpleOrderingStrategy accepts only listed names and
 * records each one it accepts. ForAllOtherTests passes those recorded names to a strategy for the
 * remaining tests, so it should be called after the first pass.
 */
using System;
using System.Collections;
using System.IO;
using JetBrains.Container;
using JetBrains.TeamCity.NUnitCommon;
using JetBrains.TeamCity.Utils;
using log4net;

namespace JetBrains.TeamCity.NUnitLauncher
{
  [Serializable]
  [ComponentImplementation]
  public class SimpleOrderingStrategy: EternalMarshalByRef, ITestOrderingStrategy
  {
    private readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly TestNamesSet myTestList;
    private readonly ArrayList myRunnedTests = new ArrayList();

    public SimpleOrderingStrategy(TestOrderingInfo info)
    {
      LOG.InfoFormat("Info.Mode:{0}", info.Mode);
      myTestList = new TestNamesSet(CreateTestsList(info));
    }

    /// <summary>
    /// NEW_AND_MODIFIED and DISABLED give an empty list, so RunClass rejects every name. Any other
    /// mode throws, and that makes the constructor fail.
    /// </summary>
    private static ArrayList CreateTestsList(TestOrderingInfo info)
    {
      switch(info.Mode)
      {
        case RiskGroupMode.NEW_AND_MODIFIED:
        case RiskGroupMode.DISABLED:
          return new ArrayList();
        case RiskGroupMode.RECENTLY_FAILED:
        case RiskGroupMode.RECENTLY_FAILED_AND_NEW_AND_MODIFIED:
          return new ArrayList(info.TestNames);
        default:
          throw new Exception("Recently failed tests mode: " + info.Mode + " is not supported");
      }
    }

    public bool RunClass(string name)
    {
      bool result = RunClassInternal(name);

      LOG.DebugFormat("Requested-->{0}. " + (result ? "Accepted" : "Rejected"), name);

      return result;
    }

    /// <summary>
    /// A name is recorded every time it is accepted, so repeated requests add duplicates.
    /// </summary>
    private bool RunClassInternal(string name)
    {
      if (myTestList.Contains(name))
      {
        myRunnedTests.Add(name);
        return true;
      }
      
      return false;
    }

    public bool IsEmpty
    {
      get { return myTestList.IsEmpty; }
    }

    /// <summary>
    /// Each call builds a new strategy from the names accepted up to that point.
    /// </summary>
    public ITestOrderingStrategy ForAllOtherTests()
    {
      return new ForAllOtherOrderingStrategy(myRunnedTests);
    }
  }

  [Serializable]
  public abstract class TestOrderingInfo: EternalMarshalByRef
  { 
    protected const string RUN_RISK_GROUP_TESTS_FIRST_PARAM = "teamcity.tests.runRiskGroupTestsFirst";
    protected const string RECENTLY_FAILED_VALUE = "recentlyFailed";
    protected const string NEW_AND_MODIFIED_VALUE = "newAndModified";

    protected const string RECENTLY_FAILED_TESTS_PARAM = "teamcity.tests.recentlyFailedTests";
    protected const string RECENTLY_FAILED_TESTS_SEPARATOR = "\n";

    //alternative correct way to pass test names - from the file
    protected const string RECENTLY_FAILED_TESTS_FILE_PARAM = "teamcity.tests.recentlyFailedTests.file";
    
    public abstract RiskGroupMode Mode { get; }
    public abstract string[] TestNames { get;  }

    /// <summary>
    /// With mode RECENTLY_FAILED and names A and B, this gives "TestInfo:RECENTLY_FAILED:A, B, ",
    /// including the trailing separator.
    /// </summary>
    public override string ToString()
    {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.Append("TestInfo:").Append(Mode).Append(":");
      foreach (string name in TestNames)
      {
        sb.Append(name).Append(", ");
      }
      return sb.ToString();
    }
  }

  [Serializable]
  [ComponentImplementation]
  public class TestOrderingInfoImpl: TestOrderingInfo
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly RiskGroupMode myMode;
    /// <summary>
    /// Defaults to an empty array, so TestNames is never null when there is no file or reading
    /// fails.
    /// </summary>
    private readonly string[] myTestNames = new string[0];

    public TestOrderingInfoImpl(IAgentParameters util)
    {
      string value = util.GetBuildParameter(RUN_RISK_GROUP_TESTS_FIRST_PARAM);
      // This is a substring match. Any value containing "recentlyFailed", such as
      // "recentlyFailed,newAndModified", gives RECENTLY_FAILED. Anything else, including a missing
      // parameter, gives DISABLED.
      myMode = value != null && value.Contains(RECENTLY_FAILED_VALUE) ? RiskGroupMode.RECENTLY_FAILED : RiskGroupMode.DISABLED;
      LOG.Info("Recently failed tests mode: " + myMode);

      string testOrderNamesFile = util.GetBuildParameter(RECENTLY_FAILED_TESTS_FILE_PARAM);
      // Names come only from the file parameter, and only when that file exists.
      if (testOrderNamesFile != null && File.Exists(testOrderNamesFile))
      {
        LOG.DebugFormat("Parsing {0} for testNames", testOrderNamesFile);
        try
        {
          ArrayList list = new ArrayList();
          using (TextReader reader = File.OpenText(testOrderNamesFile))
          {
            string testName;
            while ((testName = reader.ReadLine()) != null)
            {
              // Lines are trimmed and blank lines are skipped. For example, "  A  ", "" and "B"
              // give ["A", "B"].
              testName = testName.Trim();
              if (testName.Length == 0)
                continue;

              list.Add(testName);
            }
          }
          // The array is assigned only after the whole file is read. A read error therefore leaves
          // it empty, and the exception is logged as a warning rather than rethrown.
          myTestNames = (string[])list.ToArray(typeof(string));
        }
        catch (Exception e)
        {
          LOG.Warn("Failed to load testnames from " + testOrderNamesFile, e);
        }
      }

      if (LOG.IsInfoEnabled)
      {
        LOG.InfoFormat("RiskTestGroup mode is {0}, environment value is '{1}'", myMode, value);
        LOG.InfoFormat("TestOrderNames are [{0}]", String.Join(", ", myTestNames));
      }
    }

    public override RiskGroupMode Mode
    {
      get { return myMode; }
    }

    public override string[] TestNames
    {
      get { return myTestNames; }
    }
  }
}
