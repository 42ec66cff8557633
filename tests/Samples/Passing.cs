/*
 * Two fixtures, each with one empty test that passes.
 */
using NUnit.Framework;

namespace Passing
{
  [TestFixture]
  public class First
  {
    [Test]
    public void One()
    {
    }
  }

  [TestFixture]
  public class Second
  {
    [Test]
    public void Two()
    {
    }
  }
}
