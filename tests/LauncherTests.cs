/*
 * Runs the built launcher under mono as a child process against the sample assemblies, then checks
 * the exit code and the TeamCity service messages found in its combined standard output and error.
 * Build parameters reach the child through a properties file named by
 * TEAMCITY_BUILD_PROPERTIES_FILE. Two tests call launcher types in-process instead: TestNamesSet
 * directly, and a subclass of NUnitTestDomain whose unload-failure handler runs with Console.Out
 * captured. The exit codes asserted are 0 when all pass, 1 when tests failed and the run went on,
 * 2 when the run stops early, and 255 without arguments.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.TeamCity.NUnitCommon;
using JetBrains.TeamCity.NUnitLauncher;
using JetBrains.TeamCity.Utils;
using Xunit;

namespace JetBrains.TeamCity.NUnitLauncher.Tests
{
  public class LauncherTests
  {
    /// <summary>
    /// Folder is where the launcher exe is looked for; Samples holds the sample assemblies and is
    /// also the child's working directory, so a relative addin path such as Addin.dll resolves
    /// inside it.
    /// </summary>
    private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Samples = Path.Combine(Folder, "Samples");
    private static readonly string Sample = Path.Combine(Samples, "Sample.dll");
    private static readonly string Passing = Path.Combine(Samples, "Passing.dll");

    // Runs the launcher as users do, with the build properties file (or none) and the arguments given.
    private static (int Code, string Output) LaunchWithProperties(string propertiesFile, params string[] args)
    {
      // Every argument, the exe path included, is wrapped in double quotes, so a path containing
      // spaces still reaches the launcher as one argument.
      var info = new ProcessStartInfo("mono", string.Join(" ", new[] {Path.Combine(Folder, "JetBrains.TeamCity.NUnitLauncher.exe")}.Concat(args).Select(a => "\"" + a + "\"")))
      {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Samples
      };
      // When propertiesFile is null the variable is set to an empty string rather than removed,
      // which overrides any value inherited from the test runner; the AgentParameters shown read
      // no parameters when the name is empty.
      info.EnvironmentVariables["TEAMCITY_BUILD_PROPERTIES_FILE"] = propertiesFile ?? "";
      using (Process process = Process.Start(info))
      {
        // Standard error is drained asynchronously while standard output is read to the end,
        // because reading both synchronously can block once the child fills the other pipe. The
        // result is all of stdout followed by all of stderr, so assertions can't rely on ordering
        // across the two streams.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
      }
    }

    private static (int Code, string Output) Launch(params string[] args)
    {
      return LaunchWithProperties(null, args);
    }

    private static string[] Started(string output)
    {
      // Returns test names in the order their testStarted messages appear. The match stops at the
      // first apostrophe, so a name containing an escaped quote (|') would be cut there.
      return Regex.Matches(output, "testStarted name='([^']*)'").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }

    private static string NewFolder()
    {
      // Each call makes a new folder named by a GUID under the temp path, so tests never share
      // result or properties files.
      string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      Directory.CreateDirectory(folder);
      return folder;
    }

    [Fact]
    public void ReportsEveryTestAndGoesOnPastAMissingAssembly()
    {
      // Missing.dll is listed first, so the test shows that its failure is reported as a message
      // and that Sample.dll still runs afterwards.
      string missing = Path.Combine(Samples, "Missing.dll");
      var run = Launch(missing, Sample);

      Assert.Equal(1, run.Code);
      Assert.Contains("##teamcity[message text='Failed to run tests from " + missing, run.Output);
      Assert.Contains("##teamcity[testSuiteStarted name='Samples.Basic'", run.Output);
      Assert.Contains("##teamcity[testSuiteFinished name='Samples.Basic'", run.Output);
      foreach (string test in new[] {"Passing", "Failing", "Throwing", "Ignored"})
      {
        Assert.Contains("##teamcity[testStarted name='Samples.Basic." + test + "'", run.Output);
        Assert.Contains("##teamcity[testFinished name='Samples.Basic." + test + "'", run.Output);
      }
      // The failure message begins with the two spaces NUnit puts before an assertion text. The
      // details must contain the stack frame of the test method.
      Assert.Matches("testFailed name='Samples.Basic.Failing' message='  one is not two[^']*' details='[^']*at Samples.Basic.Failing", run.Output);
      Assert.Matches("testFailed name='Samples.Basic.Throwing' message='System.InvalidOperationException : thrown' details='[^']*at Samples.Basic.Throwing", run.Output);
      Assert.Contains("##teamcity[testIgnored name='Samples.Basic.Ignored' message='not today'", run.Output);
      Assert.DoesNotContain("testFailed name='Samples.Basic.Passing'", run.Output);
      Assert.DoesNotContain("testFailed name='Samples.Basic.Ignored'", run.Output);
      // A test's own console output must appear in the launcher's output.
      Assert.Contains("output of Passing", run.Output);
    }

    [Fact]
    public void ExitCodeSaysWhetherTestsRan()
    {
      Assert.Equal(0, Launch(Passing).Code);

      var run = Launch();
      Assert.Equal(255, run.Code);
      Assert.Contains("Failed to start tests without parameters.", run.Output);
    }

    [Fact]
    public void CategoryOptionsSelectTests()
    {
      Assert.Equal(new[] {"Samples.Basic.Slow"}, Started(Launch("/category-include:Slow", Sample).Output));

      // The exclude option takes a semicolon-separated list. No test in Sample.dll carries the
      // category Other, so only Slow actually filters anything here.
      string[] started = Started(Launch("/category-exclude:Other;Slow", Sample).Output);
      Assert.DoesNotContain("Samples.Basic.Slow", started);
      Assert.Contains("Samples.Basic.Passing", started);
    }

    [Fact]
    public void ExplicitTestsDoNotRunWithoutCategoryOption()
    {
      // With no category option, the Slow test still runs, but an Explicit test and every test of
      // an Explicit fixture get no testStarted at all.
      string[] started = Started(Launch(Sample).Output);
      Assert.Contains("Samples.Basic.Slow", started);
      Assert.DoesNotContain("Samples.Basic.ExplicitTest", started);
      Assert.DoesNotContain("Samples.ExplicitFixture.InExplicitFixture", started);
    }

    [Fact]
    public void RecentlyFailedFixturesRunFirstAndResultsAreMerged()
    {
      string folder = NewFolder();
      File.WriteAllText(Path.Combine(folder, "failed.txt"), "Passing.Second.Two\n");
      string properties = Path.Combine(folder, "build.properties");
      // The line starting with # is a properties comment and is skipped. Backslashes in the path
      // are doubled because the properties format treats a backslash as an escape, as in a Windows
      // path.
      File.WriteAllText(properties, "# agent\nteamcity.tests.runRiskGroupTestsFirst=recentlyFailed\n" +
                                    "teamcity.tests.recentlyFailedTests.file=" + Path.Combine(folder, "failed.txt").Replace("\\", "\\\\") + "\n");

      // Passing.dll is given after Sample.dll, yet its listed test must start first. This shows
      // that recently failed tests run ahead of every assembly.
      var run = LaunchWithProperties(properties, "/formatter:Xml:" + folder, Sample, Passing);

      string[] started = Started(run.Output);
      Assert.Equal("Passing.Second.Two", started[0]);
      // Distinct must leave the sequence unchanged, meaning no test ran twice even though the
      // recently failed one also belongs to a later run.
      Assert.Equal(started.Distinct(), started);
      Assert.Contains("Passing.First.One", started);
      Assert.Contains("Samples.Basic.Passing", started);
      // The folder after Xml: receives the file named after the assembly plus -results.xml. It
      // must hold both Passing tests, so the early run and the rest are merged into a single
      // result per assembly.
      string xml = File.ReadAllText(Path.Combine(folder, "Passing.dll-results.xml"));
      Assert.Contains("name=\"Passing.First.One\"", xml);
      Assert.Contains("name=\"Passing.Second.Two\"", xml);
    }

    [Fact]
    public void TestNamesSetHoldsListedFixturesAndFixturesOfListedTests()
    {
      // Ns.Fixture.Test adds its fixture Ns.Fixture by dropping the last dotted part; Ns.Other is
      // kept as given. Matching is on whole names, so neither the prefix Ns.Fix nor the longer
      // Ns.Fixture.Test.Deeper is contained.
      var names = new TestNamesSet(new ArrayList {"Ns.Fixture.Test", "Ns.Other"});
      Assert.True(names.Contains("Ns.Fixture"));
      Assert.True(names.Contains("Ns.Other"));
      Assert.False(names.Contains("Ns.Fix"));
      Assert.False(names.Contains("Ns.Fixture.Test.Deeper"));
      Assert.True(new TestNamesSet(new ArrayList()).IsEmpty);
    }

    [Fact]
    public void AddinIsLoadedIntoTheTestDomain()
    {
      var run = Launch("/addin:Addin.dll", Passing);
      Assert.Equal(0, run.Code);
      // These lines come from the sample addin's TestFinished, which proves it was loaded where
      // the tests run.
      Assert.Contains("addin saw Passing.First.One", run.Output);
      Assert.Contains("addin saw Passing.Second.Two", run.Output);
    }

    [Fact]
    public void MissingAddinStopsTheRun()
    {
      var run = Launch("/addin:NoSuch.dll", Passing);
      // The missing addin ends the run with code 2 before any test starts; the path in the message
      // is resolved against the working directory Samples.
      Assert.Equal(2, run.Code);
      Assert.Contains("Can't find NUnit addin " + Path.Combine(Samples, "NoSuch.dll"), run.Output);
      Assert.Empty(Started(run.Output));
    }

    [Fact]
    public void FormattersWriteTheResults()
    {
      string folder = NewFolder();
      // Xml with no folder sends the XML results to the build log inside a message text, while
      // Plain with a folder writes the assembly name plus -results.txt into that folder.
      var run = Launch("/formatter:Xml", "/formatter:Plain:" + folder, Passing);

      Assert.Matches("##teamcity\\[message text='[^']*<test-results name=\"Passing.dll\" total=\"2\"", run.Output);
      Assert.Contains("Tests run: 2, Errors: 0, Failures: 0", File.ReadAllText(Path.Combine(folder, "Passing.dll-results.txt")));
    }

    [Fact]
    public void MissingTransformStopsTheRun()
    {
      var run = Launch("/formatter:Plain", "/xslt:nope.xslt", Passing);
      Assert.Equal(2, run.Code);
      Assert.Contains("Test results could not be formatted. ---> ", run.Output);
      // The launcher's own message is followed by " ---> " and then the inner exception naming the
      // transform file, and the run ends with code 2.
      Assert.Contains("Transform file 'nope.xslt' does not exist.", run.Output);
    }

    [Fact]
    public void FailedAssemblyLetsTheNextRun()
    {
      var run = Launch(Sample, Passing);
      Assert.Equal(1, run.Code);
      // These message texts are asserted word for word, both here and in the halt-on-failure test,
      // so any change to their wording must be matched in the tests.
      Assert.Contains("Some tests has failed in " + Sample + ", tests run continued.", run.Output);
      Assert.Contains("Passing.First.One", Started(run.Output));
    }

    [Fact]
    public void HaltOnFailureStopsAtTheFailedAssembly()
    {
      var run = Launch("/halt-on-failure", Sample, Passing);
      Assert.Equal(2, run.Code);
      Assert.Contains("Some tests has failed in " + Sample + ", tests run terminated.", run.Output);
      Assert.DoesNotContain("Passing.First.One", Started(run.Output));
    }

    /// <summary>
    /// Exposes the protected HandleCannotUnloadDomainException so the unload-failure report can be
    /// produced without a domain that is really stuck. The config file passed is the assembly path
    /// plus .config; the wrapper shown uses it only if it exists.
    /// </summary>
    private class UnloadFailingDomain : NUnitTestDomain
    {
      public UnloadFailingDomain(FileInfo assemblyFile, ITextMessage message, ITestMessage testMessage, IAgentUtil util)
        : base(assemblyFile, new FileInfo(assemblyFile.FullName + ".config"), message, testMessage, util)
      {
      }

      public void FailToUnload()
      {
        // The exception is built here and handed straight to the handler. The domain itself is
        // still unloaded normally when the using block disposes it.
        HandleCannotUnloadDomainException(new CannotUnloadAppDomainException("stuck"));
      }
    }

    [Theory]
    [InlineData("asTest", "##teamcity[testFailed name='AppDomain.Unload(Passing.dll)' message='Failed to unload AppDomain within 10 tries.'")]
    [InlineData("", "##teamcity[message text='AppDomain.Unload failed for assembly |'Passing.dll|' within 10 tries.' status='WARNING'")]
    public void UnloadFailureIsReportedAsTheBuildParameterSays(string option, string expected)
    {
      string properties = Path.Combine(NewFolder(), "build.properties");
      File.WriteAllText(properties, "teamcity.agent.dotNet.nunit.appDomainUnloadFailed=" + option + "\n");
      // AgentParameters reads the file only in its constructor, so the variable is needed only
      // around that call and is cleared right after, leaving the test process environment as it
      // was.
      Environment.SetEnvironmentVariable("TEAMCITY_BUILD_PROPERTIES_FILE", properties);
      var parameters = new AgentParameters();
      Environment.SetEnvironmentVariable("TEAMCITY_BUILD_PROPERTIES_FILE", null);

      // ServiceMessageWriter writes to Console.Out, so output is redirected to a StringWriter. The
      // using block sits inside the try, so anything written on dispose is captured too, and the
      // finally restores the console even if that throws.
      TextWriter console = Console.Out;
      var output = new StringWriter();
      Console.SetOut(output);
      try
      {
        var writer = new ServiceMessageWriter();
        using (var domain = new UnloadFailingDomain(new FileInfo(Passing), writer, writer, parameters))
          domain.FailToUnload();
      }
      finally
      {
        Console.SetOut(console);
      }
      Assert.Contains(expected, output.ToString());
    }
  }
}
