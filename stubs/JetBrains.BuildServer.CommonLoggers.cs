// Stand-in for JetBrains.BuildServer.CommonLoggers (the maker's library, not fetched): writes TeamCity
// service messages to standard output, which stands in for the TeamCity build log.
using System;
using System.Globalization;
using System.Text;
using JetBrains.Annotations;

namespace JetBrains.BuildServer.CommonLoggers
{
  public static class ExceptionFormatter
  {
    [NotNull]
    public static string FormatExceptionWithMessage([NotNull] Exception e)
    {
      return e.ToString();
    }
  }
}

namespace JetBrains.BuildServer.CommonLoggers.Messages
{
  public enum Status
  {
    NORMAL,
    WARNING,
    ERROR
  }

  public interface ITextMessage
  {
    void Message(DateTime time, [NotNull] string text, Status status);
    void ErrorMessage(DateTime time, [NotNull] string text, [CanBeNull] string errorDetails);
    void FlushAndWait();
  }

  public interface ITestMessage
  {
    void OpenTestSuiteBlock(DateTime time, [NotNull] string suiteName);
    void CloseTestSuiteBlock(DateTime time, [NotNull] string suiteName);
    void OpenTestBlock(DateTime time, [NotNull] string testName);
    void CloseTestBlock(DateTime time, [NotNull] string testName);
    void TestProblemMessage(DateTime time, [NotNull] string testName, [CanBeNull] string message, [CanBeNull] string details);
    void TestIgnoredMessage(DateTime time, [NotNull] string testName, [CanBeNull] string message);
  }

  public interface IBuildStatusServiceMessage
  {
    void FailureBuildStatus(DateTime time, [NotNull] string text);
  }

  public class ServiceMessageWriter : ITextMessage, ITestMessage, IBuildStatusServiceMessage
  {
    public void Message(DateTime time, string text, Status status)
    {
      Write(time, "message", "text", text, "status", status.ToString());
    }

    public void ErrorMessage(DateTime time, string text, string errorDetails)
    {
      Write(time, "message", "text", text, "errorDetails", errorDetails, "status", Status.ERROR.ToString());
    }

    public void FlushAndWait()
    {
      Console.Out.Flush();
    }

    public void OpenTestSuiteBlock(DateTime time, string suiteName)
    {
      Write(time, "testSuiteStarted", "name", suiteName);
    }

    public void CloseTestSuiteBlock(DateTime time, string suiteName)
    {
      Write(time, "testSuiteFinished", "name", suiteName);
    }

    public void OpenTestBlock(DateTime time, string testName)
    {
      Write(time, "testStarted", "name", testName);
    }

    public void CloseTestBlock(DateTime time, string testName)
    {
      Write(time, "testFinished", "name", testName);
    }

    public void TestProblemMessage(DateTime time, string testName, string message, string details)
    {
      Write(time, "testFailed", "name", testName, "message", message, "details", details);
    }

    public void TestIgnoredMessage(DateTime time, string testName, string message)
    {
      Write(time, "testIgnored", "name", testName, "message", message);
    }

    public void FailureBuildStatus(DateTime time, string text)
    {
      Write(time, "buildStatus", "status", "FAILURE", "text", text);
    }

    private static void Write(DateTime time, [NotNull] string name, [NotNull] params string[] attributes)
    {
      var message = new StringBuilder("##teamcity[").Append(name);
      for (int i = 0; i < attributes.Length; i += 2)
        message.Append(' ').Append(attributes[i]).Append("='").Append(Escape(attributes[i + 1] ?? "")).Append('\'');
      message.Append(" timestamp='").Append(time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append("+0000']");
      Console.Out.WriteLine(message.ToString());
    }

    [NotNull]
    private static string Escape([NotNull] string value)
    {
      return value.Replace("|", "||").Replace("'", "|'").Replace("[", "|[").Replace("]", "|]").Replace("\n", "|n").Replace("\r", "|r");
    }
  }
}
