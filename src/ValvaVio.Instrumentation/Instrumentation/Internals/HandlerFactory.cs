using System;
using System.Reflection;
using System.Reflection.Emit;
using ValvaVio.Instrumentation.Handler;
using System.Globalization;

namespace ValvaVio.Instrumentation.Internals
{
   /// <summary>
   /// Picks the real handler when the core assembly is available and falls back to the no-op
   /// handler otherwise.
   /// </summary>
   internal class HandlerFactory
   {
      /// <summary>
      /// Factory method which returns an instance of the <see cref="IInstrumentationAPI"/> implementing class appropriate for the detected operating environment.
      /// Inside a managed instrumentation, the Handler class will be returned, which uses the PInvoke environment. Otherwise, DummyHandler will be returned, which
      /// supplies no content or service implementations- This allows the calling code to contain no branching in cases where an agent is not present, while minimizing
      /// resource overhead.
      /// </summary>
      /// <returns>Instance of an IInstrumentationApi implementation.</returns>
      internal static IInstrumentationAPI CreateHandler(Assembly oboe = null)
      {
         // note, this is how the Trace class should generally work, for dynamic loading of the agent.
         if (oboe == null)
         {

            string profilerEnabledString = Environment.GetEnvironmentVariable("CORECLR_ENABLE_PROFILING");
            int profilerEnabled = 0;
            if (!string.IsNullOrEmpty(profilerEnabledString))
            {
               // A value that cannot be parsed counts as 0, meaning profiling is off.
               int.TryParse(profilerEnabledString, NumberStyles.Integer, CultureInfo.InvariantCulture, out profilerEnabled);
            }

            // Don't instrument if the profiler is on!
            if (profilerEnabled == 0)
            {
               foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
               {
                  try
                  {
                     var fullName = new AssemblyName(assembly.FullName);
                     if (fullName.Name.Equals("oboe.managed.core", StringComparison.InvariantCultureIgnoreCase))
                     {
                        oboe = assembly;
                        break;
                     }
                  }
                  catch (Exception e)
                  {
                     Console.WriteLine(e.Message);
                  }
               }
            }
         }
         if (oboe != null)
         {
            try
            {
               // A null proxy means some interface method has no matching public method on
               // RealHandler; in that case the no-op handler is used.
               var handler = ProxyGenerator.CreateProxy<IInstrumentationAPI>(Activator.CreateInstance(oboe.GetType("ValvaVio.Instrumentation.Implementation.Handler.RealHandler", true)));
               if (handler != null)
                  return handler;
            }
            catch (Exception e)
            {
               Console.WriteLine(e.Message);
            }
         }
         // Failures are only printed, so callers always get a working handler.
         return new DummyHandler();
      }
   }

   // This class is necessary to get around system.dynamic not being supported under Mono. If you try
   // to do system.dynamic handling in a C# file and compile with mono, the class's JIT will explode
   internal class ProxyGenerator
   {
      /// <summary> Generates a proxy object for interfaces that have methods that take zero or more parameters </summary>
      /// <param name="implementation">Object being wrapped by the proxy. The returned proxy will funnel any API calls through this object.</param>
      /// <returns>The initialized proxy.</returns>
      public static TInterface CreateProxy<TInterface>(object implementation)
      {
         Type interfaceType = typeof(TInterface);
         Type implementationType = implementation.GetType();

         AssemblyName assemblyName = new AssemblyName("ValvaVioDynamicProxyAssembly");
         // A new dynamic assembly is defined on every call; this is called once per handler load.
         AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
         ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyName.Name);
         TypeBuilder typeBuilder = moduleBuilder.DefineType("ProxyObject_0");
         typeBuilder.AddInterfaceImplementation(interfaceType);

         // Create constructor
         var superConstructor = typeof(object).GetConstructor(Type.EmptyTypes);
         // The proxy keeps the concrete instance and forwards calls to it directly.
         FieldBuilder fieldBuilder = typeBuilder.DefineField("handler", implementationType, FieldAttributes.Private);
         ConstructorBuilder constructorBuilder = typeBuilder.DefineConstructor(
           MethodAttributes.Public, CallingConventions.Standard, new[] { implementationType });
         ILGenerator constructorIlGenerator = constructorBuilder.GetILGenerator();
         // Constructor body: call object's constructor, then store argument 1 into the handler
         // field.
         constructorIlGenerator.Emit(OpCodes.Ldarg_0);
         constructorIlGenerator.Emit(OpCodes.Call, superConstructor);
         constructorIlGenerator.Emit(OpCodes.Ldarg_0);
         constructorIlGenerator.Emit(OpCodes.Ldarg_1);
         constructorIlGenerator.Emit(OpCodes.Stfld, fieldBuilder);
         constructorIlGenerator.Emit(OpCodes.Ret);

         // Create methods on the shim object that forward the method call to the real handler
         foreach (MethodInfo interfaceMethod in interfaceType.GetMethods())
         {
            // Get the matching public method
            MethodInfo concreteMethod = FindMethod(implementationType, interfaceMethod);
            if (concreteMethod == null)
            {
               // One missing method drops the whole proxy, and the caller treats that as failure.
               return default(TInterface);
            }

            Type[] interfaceParameters = GetParameterTypes(interfaceMethod.GetParameters());
            Type[] concreteParameters = GetParameterTypes(concreteMethod.GetParameters());

            // Define the shim method
            MethodBuilder methodBuilder = typeBuilder.DefineMethod(
              interfaceMethod.Name,
              MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual,
              CallingConventions.HasThis, // From .NET Docs: "use HasThis on items such as methods, constructors, and properties that require "this"; other objects, such as fields and locals, require ExplicitThis."
              interfaceMethod.ReturnType,
              interfaceParameters);

            // Emit the body of the shim method
            ILGenerator methodIlGenerator = methodBuilder.GetILGenerator();
            methodIlGenerator.Emit(OpCodes.Ldarg_0);  // Put "this" on the stack
            methodIlGenerator.Emit(OpCodes.Ldfld, fieldBuilder); // Put handler object reference on stack
            // Argument 0 is "this", so the interface arguments are 1..n and are forwarded in order
            // with no conversion.
            for (int i = 1; i <= interfaceParameters.Length; i++)
            {
               methodIlGenerator.Emit(OpCodes.Ldarg, i);
            }
            // Callvirt uses the concrete method's signature, so parameter types must match exactly
            // for the IL to be valid.
            methodIlGenerator.Emit(OpCodes.Callvirt, concreteMethod);
            methodIlGenerator.Emit(OpCodes.Ret);
         }

         Type proxyObjectType = typeBuilder.CreateTypeInfo();
         return (TInterface)Activator.CreateInstance(proxyObjectType, implementation);
      }

      private static Type[] GetParameterTypes(ParameterInfo[] parameters)
      {
         Type[] types = new Type[parameters.Length];
         for (int i = 0; i < parameters.Length; i++)
         {
            types[i] = parameters[i].ParameterType;
         }
         return types;
      }

      /// <summary>
      /// Returns the first public method with the same name and parameter types.
      /// </summary>
      private static MethodInfo FindMethod(Type typeToSearch, MethodInfo interfaceMethod)
      {
         // Search for a public method that matches name and parameter count.
         foreach (MethodInfo method in typeToSearch.GetMethods())
         {
            if (method.IsPublic && method.Name == interfaceMethod.Name)
            {
               var methodParams = method.GetParameters();
               var interfaceMethodParams = interfaceMethod.GetParameters();

               // Ensure the method parameter counts match
               if (methodParams.Length == interfaceMethodParams.Length)
               {
                  // Compare the parameter types (don't care about names)
                  bool sameTypes = true;
                  for (int p = 0; p < methodParams.Length; p++)
                  {
                     if (!methodParams[p].ParameterType.Equals(interfaceMethodParams[p].ParameterType))
                     {
                        sameTypes = false;
                        break;
                     }
                  }
                  if (sameTypes)
                  {
                     return method;
                  }
               }
            }
         }
         return null;
      }
   }
}
