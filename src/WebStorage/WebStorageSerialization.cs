/*
 * Deserializes stored bytes with BinaryFormatter through a binder built from the assemblies of the
 * requested type and its generic arguments. Binders are built once per requested type and cached
 * in a static ConcurrentDictionary keyed by assembly-qualified name, so later calls for the same
 * type skip the assembly walk. A WebStorageSerializationException raised during deserialization is
 * reported as critical and turned into default(DataType), while any other exception propagates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Obnevio.WebAccess.WebStorage
{
    public class WebStorageSerializationException : SerializationException
    {
    }

    public class SerializationWrapper
    {
        /// <summary>
        /// Shared by all threads; two threads missing the same key may each build a binder, and the
        /// last one stored is kept.
        /// </summary>
        private static ConcurrentDictionary<string, ValidSerializationBinder> binderDict = new ConcurrentDictionary<string, ValidSerializationBinder>();

        public static DataType Deserialize<DataType>(byte[] data)
        {
            // Null or empty input yields default(DataType) without creating a formatter.
            if (data == null || data.Length == 0)
                return default(DataType);

            using (MemoryStream memStream = new MemoryStream(data))
            {
                return Deserialize<DataType>(memStream);
            }
        }

        public static DataType Deserialize<DataType>(MemoryStream memStream)
        {
            var formatter = new BinaryFormatter();
            Type type = typeof(DataType);
            ValidSerializationBinder validBinder = null;

            if(binderDict.TryGetValue(type.AssemblyQualifiedName, out validBinder) == false) {
                validBinder = new ValidSerializationBinder();
                // Breadth-first walk over the type and its generic arguments at any depth: for
                // Dictionary<string, List<Foo>> it visits the Dictionary type, string, List<Foo>
                // and Foo, passing each one's assembly to IterativelyFindAssemblies.
                Queue<Type> typeQueue = new Queue<Type>();
                typeQueue.Enqueue(type);
                HashSet<string> resolvedTypeNames = new HashSet<string>();
                while(typeQueue.Count > 0)
                {
                    Type resolvingType = typeQueue.Dequeue();
                    // Types already visited are skipped, so a type that appears several times
                    // among the arguments is processed once.
                    if(resolvedTypeNames.Contains(resolvingType.AssemblyQualifiedName) == false)
                    {
                        validBinder.IterativelyFindAssemblies(resolvingType.Assembly);
                        if (resolvingType.GenericTypeArguments != null)
                        {
                            foreach (var genericType in resolvingType.GenericTypeArguments)
                            {
                                typeQueue.Enqueue(genericType);
                            }
                        }
                        resolvedTypeNames.Add(resolvingType.AssemblyQualifiedName);
                    }
                }
                binderDict[type.AssemblyQualifiedName] = validBinder;
            }
            // Assign the binder that will be used to intercept all serialized objects
            formatter.Binder = validBinder;

            try
            {
                // Only WebStorageSerializationException is turned into default(DataType); a failed
                // cast to DataType or any other formatter error still propagates.
                return (DataType)formatter.Deserialize(memStream);
            }
            catch (WebStorageSerializationException e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                return default(DataType);
            }
        }
    }
}
