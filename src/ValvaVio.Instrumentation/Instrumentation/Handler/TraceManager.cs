using ValvaVio.OboeManaged;
using System;
using System.Reflection;

namespace ValvaVio.Instrumentation.Handler
{
   internal static class TraceManager
   {
      private static bool _noOperationMode;

      public static bool NoOperationMode => _noOperationMode;

      /// <summary>
      /// Throws if the core assembly cannot be loaded; callers wrap this in try/catch.
      /// </summary>
      public static Assembly GetOboeManagedAssembly()
      {
         // ensure loading and finding oboe_managed.core has occurred
         new DynamicLoader();
         return Assembly.Load(DynamicLoader.OBOE_MANAGED_ASSEMBLY);
      }

      static TraceManager()
      {
         try
         {
            // ensure loading and finding oboe_managed.core has occurred
            new DynamicLoader();

            Assembly oboe = Assembly.Load(DynamicLoader.OBOE_MANAGED_ASSEMBLY);
            var helper = oboe.GetType("ValvaVio.Instrumentation.ExternalHelper", false);
            MethodInfo checkProfilerMethod = helper?.GetRuntimeMethod("CheckProfilerEnvironmentVariables", new Type[0]);
            // If the method is missing, the null result makes the cast throw, and the catch below
            // turns on no-operation mode.
            if ((bool)(checkProfilerMethod?.Invoke(null, null)))
            {
               _noOperationMode = true;
               return;
            }
            MethodInfo initMethod = helper?.GetRuntimeMethod("InitDotNetApi", new Type[0]);
            // The API is active only when the core reports success from InitDotNetApi.
            _noOperationMode = !((bool)(initMethod?.Invoke(null, null)));
         }
         catch (Exception)
         {
            // in case of loader errors, we must set NoOperationMode to not break the app wrapped by this SDK module
            _noOperationMode = true;
         }
      }
   }
}
