/*
 * Sample tests for each outcome the launcher reports: a pass with console output, an assertion
 * failure, a thrown exception, an ignore with a reason, a categorised test, and explicit tests the
 * launcher skips by default.
 */
using System;
using NUnit.Framework;

namespace Samples
{
  [TestFixture]
  public class Basic
  {
    [Test]
    public void Passing()
    {
      Console.WriteLine("output of Passing");
    }

    [Test]
    public void Failing()
    {
      Assert.AreEqual(1, 2, "one is not two");
    }

    [Test]
    public void Throwing()
    {
      throw new InvalidOperationException("thrown");
    }

    [Test, Ignore("not today")]
    public void Ignored()
    {
    }

    [Test, Category("Slow")]
    public void Slow()
    {
    }

    [Test, Explicit]
    public void ExplicitTest()
    {
    }
  }

  [TestFixture, Explicit]
  public class ExplicitFixture
  {
    [Test]
    public void InExplicitFixture()
    {
    }
  }
}
