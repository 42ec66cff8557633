/*
 * An NUnit filter that accepts or rejects tests through ExplicitCheckHelper. Pass and Match always
 * return the same answer.
 */
using System;
using NUnit.Core;

namespace JetBrains.TeamCity.NUnitLauncher
{
  [Serializable]
  public class ExplicitAttributeFilter: ITestFilter
  {
    public bool Pass(ITest test)
    {
      return CheckExplicit(test);
    }

    public bool Match(ITest test)
    {
      return CheckExplicit(test);
    }
    
    /// <summary>
    /// A suite with a fixture type is judged by that type, and a test method by its MethodInfo.
    /// Null tests and any other test kinds pass.
    /// </summary>
    private static bool CheckExplicit(ITest test)
    {
      if (test != null)
      {
        TestSuite suite = test as TestSuite;
        if (suite != null)
        {
          Type fixtureType = suite.FixtureType;
          if (fixtureType != null)
          {
            return ExplicitCheckHelper.CheckType(fixtureType);
          }
        }
        TestMethod tm = test as TestMethod;
        if (tm != null)
        {
          return ExplicitCheckHelper.CheckMethodInfo(tm.Method);
        }
      }
      return true;
    }

    /// <summary>
    /// Returning false means NUnit never treats this filter as a no-op.
    /// </summary>
    public bool IsEmpty
    {
      get { return false; }
    }
  }
}
