/*
 * Splits the raw arguments into options and test files in a single pass. Options keep their order
 * and duplicates, with lowercased names, and lookups return every value given for a name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace JetBrains.TeamCity.NUnitCommon.Arguments
{
  public interface ITestRunArguments
  {
    [NotNull]
    string[] CommandLine { get; }

    [NotNull]
    string[] TestFiles { get; }

    bool HaltOnFirstFailure { get; }

    [NotNull]
    string[] GetOptionValues([NotNull] string name);
  }

  /// <summary>
  /// The command line: <c>/name</c> and <c>/name:value</c> options, every other argument is a test assembly.
  /// </summary>
  public class TestRunArguments : ITestRunArguments
  {
    /// <summary>
    /// A name may contain only letters and hyphens, and the value is everything after the first
    /// colon. For example, "/xslt:C:\a.xsl" gives the name "xslt" and the value "C:\a.xsl". An
    /// argument like "/1" does not match and is treated as a test file.
    /// </summary>
    private static readonly Regex OPTION = new Regex(@"^/([A-Za-z-]+)(?::(.*))?$");
    [NotNull] private readonly string[] myCommandLine;
    [NotNull] private readonly List<KeyValuePair<string, string>> myOptions = new List<KeyValuePair<string, string>>();
    [NotNull] private readonly List<string> myTestFiles = new List<string>();

    public TestRunArguments([NotNull] string[] commandLine)
    {
      myCommandLine = commandLine;
      foreach (string argument in commandLine)
      {
        Match option = OPTION.Match(argument);
        if (option.Success)
          myOptions.Add(new KeyValuePair<string, string>(option.Groups[1].Value.ToLowerInvariant(), option.Groups[2].Value));
        else
          myTestFiles.Add(argument);
      }
    }

    public string[] CommandLine
    {
      get { return myCommandLine; }
    }

    public string[] TestFiles
    {
      // A new array is built on every access.
      get { return myTestFiles.ToArray(); }
    }

    public bool HaltOnFirstFailure
    {
      // True whenever "/halt-on-failure" appears, with or without a value.
      get { return GetOptionValues("halt-on-failure").Length > 0; }
    }

    public string[] GetOptionValues(string name)
    {
      return myOptions.Where(option => option.Key == name).Select(option => option.Value).ToArray();
    }
  }

  public static class TestRunArgumentsHelper
  {
    [NotNull]
    public static string ToString([NotNull] ITestRunArguments arguments)
    {
      return "Command line: " + string.Join(" ", arguments.CommandLine);
    }
  }
}
