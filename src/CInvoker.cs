/*
 * Calls a public method, found by name, on a new instance of a type named by a string; a type
 * without that method gives null.
 */
using System;
using System.Reflection;

namespace FC_MOD_Manager_Server
{
    class CInvoker
    {
        public object InvokeMethod(string className, string methodName, object[] args)
        {
            Type type = Type.GetType(className);
            MethodInfo method = type.GetMethod(methodName);

            if (method == null)
            {
                return null;
            }

            // A new object is made with the parameterless constructor on every call, so no
            // instance state carries from one call to the next.
            return method.Invoke(Activator.CreateInstance(type), args);
        }
    }
}
