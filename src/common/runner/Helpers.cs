/*
 * Small helpers: checks for NUnit's Explicit attribute, a logger named after the calling class,
 * and the directory an assembly was loaded from.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using log4net;
using NUnit.Core;

namespace JetBrains.TeamCity.NUnitLauncher
{
  public static class ExplicitCheckHelper
  {
    /// <returns>false when the fixture type is marked [Explicit]</returns>
    public static bool CheckType([NotNull] Type type)
    {
      // The false argument means only attributes declared directly on the type are checked.
      return !Reflect.HasAttribute(type, NUnitFramework.ExplicitAttribute, false);
    }

    /// <returns>false when the test method is marked [Explicit]</returns>
    public static bool CheckMethodInfo([NotNull] MethodInfo method)
    {
      return !Reflect.HasAttribute(method, NUnitFramework.ExplicitAttribute, false);
    }
  }

  public static class LogManagerHelper
  {
    [NotNull]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ILog GetCurrentClassLogger()
    {
      // NoInlining keeps this method as frame 0, so frame 1 is its caller, whose declaring type
      // names the logger.
      return LogManager.GetLogger(new StackFrame(1).GetMethod().DeclaringType);
    }
  }

  public static class AssemblyHelper
  {
    [NotNull]
    public static string GetAssemblyDirectory([NotNull] Type type)
    {
      // CodeBase is a URI. LocalPath turns it into a file-system path before the directory part is
      // taken.
      return Path.GetDirectoryName(new Uri(type.Assembly.CodeBase).LocalPath);
    }
  }
}
