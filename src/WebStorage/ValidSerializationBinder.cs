using System;
using System.Collections.Generic;

using System.Runtime.Serialization;

using System.IO;
using System.Web;
using System.Reflection;

using System.Web.Script.Serialization;
namespace Obnevio.WebAccess.WebStorage
{
  /// <summary>
  /// The valid serialization binder makes sure that a deserialization can only happen for objects
  /// in assemblies referenced by this dll's current assembly. Put simplier, you can only deserialize
  /// what you can compile.
  /// </summary>
  [Obsolete("Moved to Web.Util")]
  public sealed class ValidSerializationBinder : SerializationBinder
  {
    #region Private Data
    //Add all of the string representation of assemblies that being referenced (including
    // sub-references) in WebStorage.
    HashSet<string> AssemblySet = new HashSet<string>();
    #endregion

    /// <summary>
    /// GetCallingAssembly reports the method that called Initialize, so this must be called
    /// directly from the assembly whose references should be allowed.
    /// </summary>
    public void Initialize()
    {
      Assembly CallingAssembly = Assembly.GetCallingAssembly();

      IterativelyFindAssemblies(CallingAssembly);
    }

    /// <summary>
    /// Breadth-first walk over the reference graph. The set guards against cycles, so each assembly
    /// is loaded and expanded once.
    /// </summary>
    public void IterativelyFindAssemblies(Assembly assembly)
    {
      Queue<Assembly> ToBeSearched = new Queue<Assembly>();
      ToBeSearched.Enqueue(assembly);


      AssemblySet.Add(assembly.FullName);
      while (ToBeSearched.Count > 0)
      {
        Assembly CurrentAssembly = ToBeSearched.Dequeue();

        AssemblyName[] ReferencedAssemblyNames = CurrentAssembly.GetReferencedAssemblies();

        foreach (AssemblyName AssemblyName in ReferencedAssemblyNames)
        {
          try
          {
            // References that cannot be found, loaded or read as valid images are skipped. Their
            // types are then rejected when deserializing.
            Assembly TryAssembly = Assembly.Load(AssemblyName);
            if (!AssemblySet.Contains(TryAssembly.FullName))
            {
              AssemblySet.Add(TryAssembly.FullName);

              ToBeSearched.Enqueue(TryAssembly);
            }
          }
          catch (FileNotFoundException)
          {
          }
          catch (FileLoadException)
          {
          }
          catch (BadImageFormatException)
          {
          }
        }
      }
    }

    ///<summary>
    // Checks to see if the assembly we are deserializing is in the list of assemblies we
    // compiled with. If not, throw an exception.
    ///</summary>
    public override Type BindToType(string assemblyName, string typeName)
    {
      // The assembly name is matched exactly against the full names collected, so a version or
      // public key token that differs is refused.
      if (!(AssemblySet.Contains(assemblyName)))
        throw new WebStorageSerializationException();

      var ModTypeName = String.Format("{0}, {1}", typeName, assemblyName);

      // Type.GetType returns null for an unknown type name within an allowed assembly.
      return Type.GetType(ModTypeName);
    }
  }

  /// <summary>
  /// Since we do not have generic script serializable attributes, this is a class for serializing
  /// a generic list T.  It is a hack that uses a string for serialization and deserialization.
  /// </summary>
  /// <typeparam name="T">The underlying type</typeparam>
  [Serializable]
  public class SerializedList<T> : ISerializable
  {
    public List<T> m_List = new List<T>();

    public SerializedList() { }

    /// <summary>
    /// Deserialization constructor. It expects the "List" entry written by GetObjectData, holding
    /// JSON text.
    /// </summary>
    protected SerializedList(SerializationInfo info, StreamingContext context)
    {
      JavaScriptSerializer Serializer = new JavaScriptSerializer();

      string ListData = (string)info.GetValue("List", typeof(string));

      m_List = Serializer.Deserialize<List<T>>(ListData);
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      JavaScriptSerializer Serializer = new JavaScriptSerializer();
      info.AddValue("List", Serializer.Serialize(m_List));
    }
  }
}
