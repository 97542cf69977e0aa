/*
 * Creates an IKontierungsContainer by reflection from a type name and an assembly name held in
 * static fields. SetTypeToCreate can replace the defaults before GetKontierung is called, and the
 * change holds for all later calls in the process. GetKontierung resolves the type and passes it
 * to Create, which builds the instance under a lock.
 */
using System;
using System.Diagnostics;
using Dorrinex.Business.ReWe.Base;


namespace Dorrinex.Business.ReWe.Import
{
    public class KontierungFactory
    {
        private static string _typeToCreate = "Dorrinex.CLI.ReWe.Import.KontierungCli";
        private static string _assemblyOfType = "Dorrinex.CLI.Rewe";

        private KontierungFactory()
        {
        }

        /// <summary>
        /// Returns 0 with kc set when an instance was built, otherwise -1 with kc null; exceptions
        /// are traced and not rethrown.
        /// </summary>
        public static int GetKontierung(out IKontierungsContainer kc)
        {
            var result = -1;
            kc = null;
            if (!string.IsNullOrEmpty(_typeToCreate) && !string.IsNullOrEmpty(_assemblyOfType))
            {
                try
                {
                    // Type.GetType returns null when the type or assembly cannot be found, so
                    // Create returns null and the result stays -1.
                    var t = Type.GetType(String.Format("{0},{1}", _typeToCreate, _assemblyOfType));
                    kc = Create(t, new object[] { });
                    if (kc != null)
                        result = 0;
                }
                catch (Exception ex)
                {
                    Static.Trace.TraceEvent(TraceEventType.Error, 0, "KontierungFactory::GetKontierung {0}", ex.ToString());
                }
            }
            return result;
        }

        public static void SetTypeToCreate(string assemblyName, string typeName)
        {
            _assemblyOfType = assemblyName;
            _typeToCreate = typeName;
        }

        private static IKontierungsContainer Create(Type t, object[] args)
        {
            IKontierungsContainer result = null;
            if (t != null)
            {
                // Creation is serialized across threads by locking on the type object.
                lock (typeof(KontierungFactory))
                {
                    // The empty array passed by GetKontierung is non-null, so this branch runs and
                    // picks the parameterless constructor; a type that does not implement
                    // IKontierungsContainer throws InvalidCastException, which GetKontierung
                    // catches.
                    if (args != null)
                        result = (IKontierungsContainer)Activator.CreateInstance(t, args);
                    else
                        result = (IKontierungsContainer)Activator.CreateInstance(t);
                    Static.Trace.TraceEvent(TraceEventType.Information, 0, "KontierungsFactory::Create {0}", t);
                }
            }
            return result;
        }
    }
}
