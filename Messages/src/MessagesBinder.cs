using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Messages
{
    // lets BinaryFormatter make only the types that TLPP and TM exchange: those of this assembly and System.Version,
    // the one framework class their fields hold (strings, numbers, bool and DateTime need no binding)
    public sealed class MessagesBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Only the simple name is compared, so any version, culture or public key token of a
            // listed assembly binds.
            string assembly = new AssemblyName(assemblyName).Name;
            Type type = null;
            if (assembly == typeof(MessagesBinder).Assembly.GetName().Name)
            {
                // GetType returns null for a name this assembly lacks, which falls through to the
                // exception below.
                type = typeof(MessagesBinder).Assembly.GetType(typeName);
            }
            else if (assembly == typeof(Version).Assembly.GetName().Name && typeName == typeof(Version).FullName)
            {
                type = typeof(Version);
            }
            if (type == null)
            {
                throw new SerializationException("Type " + typeName + " of " + assemblyName + " is not one that TLPP and TM exchange.");
            }
            return type;
        }
    }
}
