/*
 * An NUnit addin that, when installed, adds itself to the EventListeners extension point and
 * prints "addin saw" followed by each finished result's full name. The launcher tests look for
 * those lines to confirm the addin was loaded.
 */
using System;
using NUnit.Core;
using NUnit.Core.Extensibility;

namespace Samples
{
  [NUnitAddin(Name = "LineWriter")]
  public class LineWriter : IAddin, EventListener
  {
    public bool Install(IExtensionHost host)
    {
      host.GetExtensionPoint("EventListeners").Install(this);
      return true;
    }

    public void TestFinished(TestResult result)
    {
      Console.WriteLine("addin saw " + result.FullName);
    }

    public void RunStarted(string name, int testCount) {}
    public void RunFinished(TestResult result) {}
    public void RunFinished(Exception exception) {}
    public void TestStarted(TestName testName) {}
    public void SuiteStarted(TestName testName) {}
    public void SuiteFinished(TestResult result) {}
    public void UnhandledException(Exception exception) {}
    public void TestOutput(TestOutput testOutput) {}
  }
}
