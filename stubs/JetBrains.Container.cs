// Stand-in for JetBrains.Container (the maker's library, not fetched): constructor injection,
// one instance a type, an array parameter gets every matching component (empty when none).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;

namespace JetBrains.Container
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ComponentImplementationAttribute : Attribute
  {
  }

  public interface IContainer
  {
    void RegisterComponent([NotNull] object component);

    [NotNull]
    object GetComponent([NotNull] Type type);
  }

  public class ComponentContainer : IContainer
  {
    private readonly List<object> myComponents = new List<object>();
    private readonly List<Type> myTypes = new List<Type>();

    public ComponentContainer()
    {
      RegisterComponent(this);
    }

    public void RegisterComponent(object component)
    {
      myComponents.Add(component);
    }

    public void RegisterComponentTypes([NotNull] Assembly assembly)
    {
      myTypes.AddRange(assembly.GetTypes().Where(t => t.IsDefined(typeof(ComponentImplementationAttribute), false)));
    }

    public object GetComponent(Type type)
    {
      object component = GetComponents(type).FirstOrDefault();
      if (component == null)
        throw new InvalidOperationException("No component implements " + type);
      return component;
    }

    [NotNull]
    private object[] GetComponents([NotNull] Type type)
    {
      foreach (Type implementation in myTypes.Where(type.IsAssignableFrom).ToList())
      {
        myTypes.Remove(implementation);
        myComponents.Add(Create(implementation));
      }
      return myComponents.Where(type.IsInstanceOfType).ToArray();
    }

    [NotNull]
    private object Create([NotNull] Type type)
    {
      ConstructorInfo constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
      object[] arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
      return constructor.Invoke(arguments);
    }

    [NotNull]
    private object Resolve([NotNull] Type type)
    {
      if (!type.IsArray)
        return GetComponent(type);

      object[] components = GetComponents(type.GetElementType());
      Array array = Array.CreateInstance(type.GetElementType(), components.Length);
      components.CopyTo(array, 0);
      return array;
    }
  }
}
