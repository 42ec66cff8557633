// Stand-in for JetBrains.TeamCity.Utils (the maker's library, not fetched): the test AppDomain wrapper,
// the marshal-by-reference base, and the build parameters, read as the TeamCity agent hands them to a
// build process: the Java properties file named by TEAMCITY_BUILD_PROPERTIES_FILE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using JetBrains.Annotations;

namespace JetBrains.TeamCity.Utils
{
  public class EternalMarshalByRef : MarshalByRefObject
  {
    public override object InitializeLifetimeService()
    {
      return null;
    }
  }

  public class AppDomainWrapper : IDisposable
  {
    private const int UNLOAD_TRIES = 10;
    [NotNull] private readonly AppDomain myDomain;

    public AppDomainWrapper([NotNull] FileInfo assemblyFile, [NotNull] FileInfo configFile)
    {
      var setup = new AppDomainSetup {ApplicationBase = assemblyFile.DirectoryName};
      if (configFile.Exists)
        setup.ConfigurationFile = configFile.FullName;
      myDomain = AppDomain.CreateDomain(assemblyFile.Name, null, setup);
    }

    [NotNull]
    public AppDomain Domain
    {
      get { return myDomain; }
    }

    [NotNull]
    public object CreateInstance([NotNull] Type type)
    {
      return myDomain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);
    }

    public void Dispose()
    {
      CannotUnloadAppDomainException error = null;
      for (int i = 0; i < UNLOAD_TRIES; i++)
      {
        try
        {
          AppDomain.Unload(myDomain);
          return;
        }
        catch (CannotUnloadAppDomainException e)
        {
          error = e;
          Thread.Sleep(500);
        }
      }
      HandleCannotUnloadDomainException(error);
    }

    protected virtual void HandleCannotUnloadDomainException([NotNull] CannotUnloadAppDomainException e)
    {
      Console.Error.WriteLine("Failed to unload AppDomain: " + e.Message);
    }
  }

  public interface IAgentParameters
  {
    [CanBeNull]
    string GetBuildParameter([NotNull] string name);
  }

  public interface IAgentUtil
  {
    [CanBeNull]
    string GetBuildParameter([NotNull] string name);
  }

  public class AgentParameters : IAgentParameters, IAgentUtil
  {
    private static readonly Regex PROPERTY = new Regex(@"^\s*((?:\\.|[^\\=:\s])+)\s*[=:\s]\s*(.*)$");
    private static readonly Regex ESCAPE = new Regex(@"\\(?:u([0-9a-fA-F]{4})|(.))");
    private readonly Dictionary<string, string> myParameters = new Dictionary<string, string>();

    public AgentParameters()
    {
      string file = Environment.GetEnvironmentVariable("TEAMCITY_BUILD_PROPERTIES_FILE");
      if (string.IsNullOrEmpty(file) || !File.Exists(file))
        return;

      // Each line is parsed on its own: unlike java.util.Properties, this stub does not join a
      // line ending in a backslash to the next line, and it skips a key written without any
      // separator instead of giving it an empty value.
      foreach (string line in File.ReadAllLines(file))
      {
        Match property = PROPERTY.Match(line);
        if (property.Success && !line.TrimStart().StartsWith("#") && !line.TrimStart().StartsWith("!"))
          myParameters[Unescape(property.Groups[1].Value)] = Unescape(property.Groups[2].Value);
      }
    }

    public string GetBuildParameter(string name)
    {
      string value;
      return myParameters.TryGetValue(name, out value) ? value : null;
    }

    [NotNull]
    private static string Unescape([NotNull] string value)
    {
      return ESCAPE.Replace(value, m =>
      {
        if (m.Groups[1].Success)
          return ((char) Convert.ToInt32(m.Groups[1].Value, 16)).ToString();
        switch (m.Groups[2].Value)
        {
          case "t": return "\t";
          case "n": return "\n";
          case "r": return "\r";
          default: return m.Groups[2].Value;
        }
      });
    }
  }
}
