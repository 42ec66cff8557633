/*
 * Runs NUnit tests under TeamCity. SetUpDomain builds the addin list from the arguments plus an
 * optional bundled extensions assembly, and checks that each file exists. It then creates a
 * RemoteAddinsLoader inside the test domain, which registers the addins and returns its errors,
 * and any error fails the build. LoadTest loads one assembly into a TestRunner. Run combines
 * category filters and an optional ordering strategy into one ITestFilter. StrategyFilter lets the
 * strategy accept or reject whole fixtures by full name. MergeResults nests the results of several
 * runs under one root result.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.TeamCity.NUnitCommon.NUnit;
using JetBrains.TeamCity.Utils;
using log4net;
using NUnit.Core;
using NUnit.Core.Filters;
using NUnit.Core.Extensibility;
using System.Linq;
using Exception = System.Exception;
using Type = System.Type;
using NUnit.Util;
using System.Collections.Generic;

namespace JetBrains.TeamCity.NUnitLauncher
{
  [UsedImplicitly]
  [ComponentImplementation]
  public class NUnitRunner : INUnitRunnerProvider
  {
    [NotNull] private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    /// <summary>
    /// Receives one error message for each addin that fails to load.
    /// </summary>
    [NotNull] private readonly ITextMessage myMessage;

    /// <summary>
    /// Provides the list of addin paths used by SetUpDomain.
    /// </summary>
    [NotNull] private readonly NUnitArguments myNUnitArguments;

    public NUnitRunner([NotNull] NUnitArguments nunit, [NotNull] ITextMessage message)
    {
      myNUnitArguments = nunit;
      myMessage = message;
    }

    [CanBeNull]
    private static ITestFilter CreateFilter([CanBeNull] string[] categories)
    {
      if (categories != null && categories.Length > 0)
        return new CategoryFilter(categories);

      return null;
    }

    /// <summary>
    /// The package is named after the assembly file name. A failed load becomes a WarningException.
    /// </summary>
    public void LoadTest([NotNull] string testAssembly, [CanBeNull] string testName, [NotNull] TestRunner runner)
    {
      string assemblyName = Path.GetFileName(testAssembly);
      TestPackage package = new TestPackage(assemblyName, new[] {testAssembly});
      if (!runner.Load(package))
        throw new WarningException("Failed to load test assembly " + testAssembly);
    }

    [NotNull]
    public TestResult Run([NotNull] TestRunner runner, [NotNull] EventListener logger, [NotNull] NUnitTestArguments args, [CanBeNull] ITestOrderingStrategy info)
    {
      // Uses ExplicitAttributeFilter when no category filter applies. A non-empty strategy is
      // ANDed on top, so a fixture must pass both filters.
      ITestFilter testFilter = SetUpFilter(args) ?? new ExplicitAttributeFilter();
      if (info != null && !info.IsEmpty)
        testFilter = new AndFilter(new StrategyFilter(info), testFilter);

      // Runs with tracing disabled and the logging threshold set to Off.
      return runner.Run(logger, testFilter, false, LoggingThreshold.Off);
    }

    [NotNull]
    public TestResult[] MergeResults([NotNull] TestResult[] results)
    {
      if (results.Length <= 1)
        return results;

      var firstSuiteResult = results[0];
      if (firstSuiteResult == null)
        return results;

      // Picks the TestResult constructor that matches the first test's runtime type.
      var rootTestInfo = firstSuiteResult.Test as TestInfo;

      var rootSuite = rootTestInfo != null
        ? new TestResult(rootTestInfo)
        : new TestResult(firstSuiteResult.Test);
      foreach (var result in results)
      {
        // Suite results are flattened one level so their children become direct children of the
        // root. Results without children are added as they are.
        if (result.HasResults)
        {
          foreach (TestResult suiteResult in result.Results)
            rootSuite.AddResult(suiteResult);            
        }
        else
          rootSuite.AddResult(result);
      }

      return new TestResult[] {rootSuite};
    }

    [NotNull]
    public TestResult CopyToLocalDomain(TestResult fromTestsDomain)
    {
      // Returns the same object. No copy is made.
      return fromTestsDomain;
    }


    [CanBeNull]
    private static ITestFilter SetUpFilter([NotNull] NUnitTestArguments testElement)
    {
      ITestFilter includeFilter = CreateFilter(testElement.IncludeCategories);
      ITestFilter excludeFilter = CreateFilter(testElement.ExcludeCategories);
      if (excludeFilter != null)
        excludeFilter = new NotFilter(excludeFilter);

      if (includeFilter != null && excludeFilter != null)
        return new AndFilter(includeFilter, excludeFilter);

      if (includeFilter != null)
        return includeFilter;

      if (excludeFilter != null)
        return excludeFilter;

      return null;
    }

    public Type TestRunnerType
    {
      // MyRemoteTestRunner adds nothing to RemoteTestRunner.
      get { return typeof (MyRemoteTestRunner); }
    }

    public void SetUpDomain(AppDomain domain)
    {
      LoadAddins(domain, GetAddinsPaths(myNUnitArguments.Addins));
    }

    private void LoadAddins(AppDomain domain, string[] addins)
    {
      LOG.DebugFormat("Loading NUnit addins: {0}", string.Join(" ", addins));

      // Creates the loader inside the target domain from this assembly's CodeBase and calls
      // LoadAddins through the unwrapped handle.
      ObjectHandle ext = domain.CreateInstanceFrom(typeof (RemoteAddinsLoader).Assembly.CodeBase, typeof (RemoteAddinsLoader).FullName);
      var loader = (RemoteAddinsLoader) ext.Unwrap();
      string[] errors = loader.LoadAddins(addins);
      if (errors.Length > 0)
      {
        var message = new System.Text.StringBuilder("Errors found while loading addins:\n");
        // Each error is reported on its own. All errors are then joined and thrown as one
        // BuildException.
        foreach (string error in errors)
        {
          message.Append(error);
          message.Append("\n");
          myMessage.ErrorMessage(DateTime.Now, error, string.Empty);
        }
        LOG.Error(message);
        throw new BuildException(message.ToString());
      }
    }

    private static string[] GetAddinsPaths(string[] addins)
    {
      var allAddins = new ArrayList(addins);
      // The bundled extensions assembly is added only when it sits next to this assembly. If it is
      // absent, it is skipped without error, unlike user addins.
      string extensionAssemblyPath = Path.Combine(AssemblyHelper.GetAssemblyDirectory(typeof (NUnitRunner)), "nunit.core.extensions.dll");
      if (File.Exists(extensionAssemblyPath))
      {
        LOG.DebugFormat("Added explicit extension from {0}", extensionAssemblyPath);
        allAddins.Add(extensionAssemblyPath);
      }

      return GetAddinsFullPath(allAddins);
    }

    private static string[] GetAddinsFullPath([NotNull] IEnumerable addins)
    {
      var addinsFullPaths = new ArrayList();
      foreach (string addin in addins)
      {
        // Relative addin paths are resolved against the current directory. Path.Combine returns a
        // rooted addin path unchanged. The first missing file throws.
        var fullPath = Path.Combine(Directory.GetCurrentDirectory(), addin);

        if (!File.Exists(fullPath))
        {
          LOG.ErrorFormat("Can't find {0}", fullPath);
          throw new BuildException("Can't find NUnit addin " + fullPath);
        }

        LOG.DebugFormat("NUnit addin {0} -> {1}", addin, fullPath);
        addinsFullPaths.Add(fullPath);
      }

      return (string[]) addinsFullPaths.ToArray(typeof (string));
    }
  }


  [Serializable]
  public class RemoteAddinsLoader : EternalMarshalByRef
  {
    [NotNull]
    public string[] LoadAddins([NotNull] string[] addins)
    {
      var errors = new ArrayList();

      var registry = GetAddinRegistry();      
      if (registry == null)
        return new[] { "Can't create NUnit AddinRegistry" };

      var assemblyResolver = new AssemblyResolver();
      // The directories of all addins are registered before any assembly loads, so one addin's
      // dependencies can be resolved from another addin's folder.
      foreach (string addin in addins)
        assemblyResolver.AddDirectory(Path.GetDirectoryName(addin));

      foreach (var addin in addins)
      {
        Assembly assembly;
        try
        {
          assembly = Assembly.LoadFrom(addin);
        }
        catch (Exception e)
        {
          errors.Add(string.Format("Can't load extension {0}: {1}", addin, e));
          continue;
        }

        try
        {
          int count = 0;
          foreach (Type type in assembly.GetExportedTypes())
          {
            // Registers only exported types that carry NUnitAddinAttribute directly. Inherited
            // attributes are not considered.
            var isNUnitAddin = type.GetCustomAttributes(typeof (NUnitAddinAttribute), false).Length == 1;
            if (isNUnitAddin)
            {
              var addinInstance = new Addin(type);
              registry.Register(addinInstance);
              count++;
            }
          }
          // An assembly without any addin types counts as an error.
          if (count == 0)
          {
            errors.Add(string.Format(@"No addins (types decorated with NUnitAddinAttribute) found in {0}." +
                                     @"Possible causes: wrong assembly path or assembly linked with different NUnit version" +
                                     @" (current NUnit version {1}).", addin, typeof(NUnitAddinAttribute).Assembly.GetName().Version));
          }
        }
        catch (Exception e)
        {
          errors.Add(string.Format("Exception thrown while loading extension {0}: {1}", addin, e));
        }
      }

      return (string[]) errors.ToArray(typeof (string));
    }

    [CanBeNull]
    private static IAddinRegistry GetAddinRegistry()
    {
      if (NUnit.Core.CoreExtensions.Host.AddinRegistry == null)
      {
        ServiceManager.Services.AddService(new AddinRegistry());

        AppDomain.CurrentDomain.SetData("AddinRegistry", Services.AddinRegistry);
      }

      return NUnit.Core.CoreExtensions.Host.AddinRegistry;
    }
  }

  [Serializable]
  public class StrategyFilter : ITestFilter
  {
    [NotNull] private readonly ITestOrderingStrategy myStrategy;

    public StrategyFilter([NotNull] ITestOrderingStrategy strategy)
    {
      myStrategy = strategy;
    }

    public bool IsEmpty
    {
      get { return myStrategy.IsEmpty; }
    }

    public bool Match(ITest test)
    {
      return MatchName(test);
    }

    public bool Pass(ITest test)
    {
      return MatchName(test);
    }

    private bool MatchName(ITest test)
    {
      if (test is TestFixture)
        return myStrategy.RunClass(test.TestName.FullName);

      return true;
    }
  }

  /// <summary>
  /// Has no members of its own, so it behaves exactly like RemoteTestRunner.
  /// </summary>
  public class MyRemoteTestRunner : RemoteTestRunner
  {
  }
}
