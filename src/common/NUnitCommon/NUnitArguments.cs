/*
 * Turns the parsed command line into NUnit settings: category filters, addins, output formatters
 * and one set of test arguments per test assembly. The shared category arrays and the XSLT file
 * are copied into every assembly's arguments, and formatter strings are parsed into a type plus an
 * optional output folder. The two exception types let callers tell a failure that ends the run
 * from one that ends only the current assembly.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.TeamCity.NUnitCommon.Arguments;
using log4net;

namespace JetBrains.TeamCity.NUnitCommon.NUnit
{
  public class NUnitArguments
  {
    private static readonly ILog LOG = LogManager.GetLogger(typeof(NUnitArguments));

    /// <summary>
    /// The constructor only logs the plugin name, so Addins, Formatters and TestElements stay unset
    /// until Load succeeds.
    /// </summary>
    public NUnitArguments([NotNull] string pluginName)
    {
      LOG.DebugFormat("NUnit plugin: {0}", pluginName);
    }

    [NotNull]
    public string[] Addins { get; private set; }

    [NotNull]
    public NUnitFormatter[] Formatters { get; private set; }

    [NotNull]
    public NUnitTestArguments[] TestElements { get; private set; }

    /// <returns>null when the command line names no test assembly</returns>
    [CanBeNull]
    public NUnitArguments Load([NotNull] ITestRunArguments arguments)
    {
      // With no test files, Load returns before any property is assigned.
      if (arguments.TestFiles.Length == 0)
        return null;

      // The same include and exclude arrays are handed to every assembly's arguments, so the
      // category filters are shared across all assemblies.
      string[] includeCategories = SplitValues(arguments, "category-include");
      string[] excludeCategories = SplitValues(arguments, "category-exclude");
      // When the option is repeated, the last value wins. For example, "/xslt:a.xsl /xslt:b.xsl"
      // gives "b.xsl". When the option is absent, the result is null.
      string xsltFile = arguments.GetOptionValues("xslt").LastOrDefault();
      Addins = SplitValues(arguments, "addin");
      // Each /formatter occurrence becomes one formatter. A type name other than Xml or Plain
      // makes the formatter constructor throw.
      Formatters = arguments.GetOptionValues("formatter").Select(value => new NUnitFormatter(value)).ToArray();
      TestElements = arguments.TestFiles.Select(file => new NUnitTestArguments(file, includeCategories, excludeCategories, xsltFile)).ToArray();
      return this;
    }

    [NotNull]
    private static string[] SplitValues([NotNull] ITestRunArguments arguments, [NotNull] string name)
    {
      // Values from every occurrence are split on ';' and empty pieces are dropped. For example,
      // "/addin:a;b" plus "/addin:;c" gives ["a", "b", "c"].
      return arguments.GetOptionValues(name).SelectMany(value => value.Split(';')).Where(value => value.Length > 0).ToArray();
    }
  }

  public class NUnitTestArguments
  {
    public NUnitTestArguments([NotNull] string assemblyFile, [NotNull] string[] includeCategories, [NotNull] string[] excludeCategories, [CanBeNull] string xsltFile)
    {
      AssemblyFile = assemblyFile;
      IncludeCategories = includeCategories;
      ExcludeCategories = excludeCategories;
      XsltFile = xsltFile;
    }

    [NotNull]
    public string AssemblyFile { get; private set; }

    [NotNull]
    public string[] IncludeCategories { get; private set; }

    [NotNull]
    public string[] ExcludeCategories { get; private set; }

    [CanBeNull]
    public string XsltFile { get; private set; }

    /// <summary>
    /// HaltOnFailure is the only property that can be changed after construction. It starts as
    /// false because neither the constructor nor Load sets it.
    /// </summary>
    public bool HaltOnFailure { get; set; }
  }

  public enum FormatterType
  {
    Xml,
    Plain
  }

  /// <summary>
  /// <c>Xml</c> or <c>Plain</c> into the build log, <c>Xml:&lt;folder&gt;</c> or <c>Plain:&lt;folder&gt;</c> into a file there.
  /// </summary>
  public class NUnitFormatter
  {
    public NUnitFormatter([NotNull] string value)
    {
      // Only the first colon splits the value, so "Xml:C:\out" gives type Xml and folder "C:\out".
      // The type name is parsed case-insensitively, so "plain" also works.
      int separator = value.IndexOf(':');
      Type = (FormatterType) Enum.Parse(typeof(FormatterType), separator < 0 ? value : value.Substring(0, separator), true);
      // "Xml:" gives an empty folder rather than null, so UseFile is still true for it.
      OutputDirectory = separator < 0 ? null : value.Substring(separator + 1);
    }

    public FormatterType Type { get; private set; }

    [CanBeNull]
    public string OutputDirectory { get; private set; }

    public bool UseFile
    {
      get { return OutputDirectory != null; }
    }

    [NotNull]
    public string Extension
    {
      // Any type other than Xml, which here can only be Plain, gets ".txt".
      get { return Type == FormatterType.Xml ? ".xml" : ".txt"; }
    }
  }

  /// <summary>
  /// Stops the whole run.
  /// </summary>
  public class BuildException : Exception
  {
    public BuildException(string message) : base(message)
    {
    }

    public BuildException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }

  /// <summary>
  /// Fails one test assembly; the others still run.
  /// </summary>
  public class WarningException : Exception
  {
    public WarningException(string message) : base(message)
    {
    }
  }
}
