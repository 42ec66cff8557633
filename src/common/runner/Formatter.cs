/*
 * Writes an NUnit TestResult once to a temporary XML file, and each requested formatter reads that
 * file. XML output is either copied to a file or sent as a build message without its first line.
 * Plain output is an XSLT summary written to a file or sent as a message. Any failure is logged
 * and rethrown as a BuildException, and the temporary file is deleted in the finally block either
 * way.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.TeamCity.NUnitCommon.NUnit;
using log4net;
using NUnit.Core;
using NUnit.Util;

namespace JetBrains.TeamCity.NUnitLauncher
{
  [ComponentImplementation]
  public class Formatter : IFormatter
  {
    /// <summary>
    /// The output name is the result name, then this suffix, then the formatter extension. For
    /// example, result "MyTests" with ".xml" gives "MyTests-results.xml".
    /// </summary>
    private const string POSTFIX = "-results";
    private static readonly ILog LOG = LogManager.GetLogger(typeof(Formatter));
    private readonly ITextMessage myTextMessage;
    
    public Formatter(ITextMessage textMessage)
    {
      myTextMessage = textMessage;
    }

    public void FormatResult(NUnitTestArguments testElement, TestResult result, NUnitFormatter[] formatters)
    {
      LOG.Info("Formatter started formatting output");

      // GetTempFileName creates an empty file that XmlResultWriter then overwrites. Every
      // formatter reads this same file.
      string xmlResultFile = Path.GetTempFileName();
      LOG.DebugFormat("Tmp file: {0}", xmlResultFile);
      try
      {
        new XmlResultWriter(xmlResultFile).SaveTestResult(result);
        
        if (formatters != null)
        {
          // Formatters of any type other than Xml or Plain are skipped. A null array means the XML
          // is written and deleted with no output produced.
          foreach (NUnitFormatter formatter in formatters)
            if (formatter.Type == FormatterType.Xml)
              FormatXml(xmlResultFile, result, formatter);
            else if (formatter.Type == FormatterType.Plain)
              FormatPlain(xmlResultFile, result, formatter, testElement);
        }
      }
      catch (Exception e)
      {
        LOG.Error(e);
        throw new BuildException("Test results could not be formatted.", e);
      }
      finally
      {
        // Errors while deleting are only logged, so they cannot replace the exception or the
        // normal return of the try block.
        try
        {
          if (File.Exists(xmlResultFile))
            File.Delete(xmlResultFile);
        }
        catch (Exception e)
        {
          LOG.Error("Failed to delete file: " + xmlResultFile, e);
        }
      }
    }

    private void FormatPlain(string xmlResultFile, TestResult result, NUnitFormatter formatter, NUnitTestArguments testElement)
    {
      if (formatter.UseFile)
      {
        string outputFile = GetOutputFile(formatter, result);
        LOG.DebugFormat("Format plain to {0}", outputFile);
        using (TextWriter tw = new StreamWriter(outputFile))
        {
          CreateSummaryDocument(xmlResultFile, tw, testElement);
        }
      }
      else
      { 
        // The whole summary is buffered so it can be sent as a single build message.
        TextWriter tw = new StringWriter();
        CreateSummaryDocument(xmlResultFile, tw, testElement);
        LOG.Debug("Format plain to message");
        myTextMessage.Message(DateTime.Now, tw.ToString(), Status.NORMAL);
      }
    }

    /// <summary>
    /// Without OutputDirectory the name stays relative and resolves against the current directory.
    /// With one, the directory is created if missing and only the file-name part is kept. For
    /// example, "out" gives the full path of out\MyTests-results.txt.
    /// </summary>
    private static string GetOutputFile(NUnitFormatter formatter, TestResult result)
    {
      string name = result.Name + POSTFIX + formatter.Extension;
      if (formatter.OutputDirectory != null)
      {
        if (!Directory.Exists(formatter.OutputDirectory))
          Directory.CreateDirectory(formatter.OutputDirectory);

        name = Path.Combine(Path.GetFullPath(formatter.OutputDirectory), Path.GetFileName(name));
      }
      return name;
    }

    private void FormatXml(string xmlResultFile, TestResult result, NUnitFormatter formatter)
    {
      if (formatter.UseFile)
      {
        string outputFile = GetOutputFile(formatter, result);
        LOG.DebugFormat("Format xml to {0}", outputFile);
        // The copy overwrites any existing report of the same name.
        File.Copy(xmlResultFile, outputFile, true);
      }
      else
      {
        //copy all content except first xml tag
        LOG.DebugFormat("Format xml to message");
        using (StreamReader reader = new StreamReader(xmlResultFile))
        {
          reader.ReadLine();
          StringBuilder buffer = new StringBuilder();
          // Peek returns -1 at the end of the stream. Each line is trimmed, so the indentation is
          // dropped from the message.
          while (reader.Peek() > -1)
            buffer.Append(reader.ReadLine().Trim()).Append(Environment.NewLine);
          myTextMessage.Message(DateTime.Now, buffer.ToString(), Status.NORMAL);
        }
      }
    }

    private static void CreateSummaryDocument(string resultFile, TextWriter writer, NUnitTestArguments test)
    {
      XPathDocument doc = new XPathDocument(resultFile);
      XslTransform xform = new XslTransform();
      XmlTextReader xsltReader = GetTransformReader(test);
      xform.Load(xsltReader);
      xform.Transform(doc, null, writer);
    }

    private static XmlTextReader GetTransformReader(NUnitTestArguments test)
    {
      XmlTextReader xsltReader;
      // With no XsltFile, the Summary.xslt resource is read from the NUnit.Util assembly using the
      // invariant culture.
      if (test.XsltFile == null)
      {
        Assembly assembly = Assembly.GetAssembly(typeof(XmlResultWriter));
        ResourceManager rm = new ResourceManager("NUnit.Util.Transform", assembly);
        string s = (string) rm.GetObject("Summary.xslt", CultureInfo.InvariantCulture);
        xsltReader = new XmlTextReader(new StringReader(s));
      }
      else
      {
        // A missing file raises a BuildException here, which FormatResult catches and wraps again.
        if (test.XsltFile == null || !File.Exists(test.XsltFile))
          throw new BuildException(string.Format(CultureInfo.InvariantCulture, "Transform file '{0}' does not exist.",
                                                  test.XsltFile == null ? "null" : test.XsltFile));
        xsltReader = new XmlTextReader(Path.GetFullPath(test.XsltFile));
        // A null resolver means the reader resolves no external resources while the stylesheet
        // loads.
        xsltReader.XmlResolver = null;
      }
      return xsltReader;
    }
  }
}
