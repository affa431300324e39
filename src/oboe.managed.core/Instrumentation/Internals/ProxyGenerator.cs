using System;
using System.Reflection;
using System.Reflection.Emit;

namespace ValvaVio.Instrumentation.Internals
{
    /// <summary>
    /// Proxy generator using runtime code generation by Emit
    /// Proxy class is generated as a class that inherit from the interface (iface). 
    /// That means the proxy type can be cast as the given interface type. 
    /// </summary>
    internal class ProxyGenerator
    {
        /// <summary>
        /// Creates a proxy class that is derived from the given interface (iface) type, then make method invocation
        /// on the interface type methods delegate to the handler object methods.
        /// </summary>
        /// <typeparam name="TInterface">The interface type for the proxy class</typeparam>
        /// <param name="implementation">The handler object which provides method implementation</param>
        /// <returns>return the proxy object instance which can be cast to given interface type</returns>
        public static TInterface CreateProxy<TInterface>(object implementation)
        {
			// The implementation must not be null, because GetType is called on it.
			Type ifaceType = typeof(TInterface);
			Type implType = implementation.GetType();

            AssemblyName assemblyName = new AssemblyName("ValvaVioDynamicProxyAssembly");
            AssemblyBuilder assemblyBuilder =
                AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyName.Name);
            // The name is fixed, but each call defines a new dynamic assembly, so the same type
            // name never collides.
            TypeBuilder typeBuilder = moduleBuilder.DefineType("ProxyObject_0");
            typeBuilder.AddInterfaceImplementation(ifaceType);  //proxy objects interface is just iface

            ConstructorInfo objCtor = typeof(object).GetConstructor(Type.EmptyTypes);

            FieldBuilder fieldBuilder = typeBuilder.DefineField("handler", implType, FieldAttributes.Private);
            ConstructorBuilder ctorBuilder = typeBuilder.DefineConstructor(
                MethodAttributes.Public,
                CallingConventions.Standard,
                new Type[] { implType });
            ILGenerator ctorIL = ctorBuilder.GetILGenerator();
            ctorIL.Emit(OpCodes.Ldarg_0);
            // Calls the base object constructor before storing the handler in the field.
            ctorIL.Emit(OpCodes.Call, objCtor);
            ctorIL.Emit(OpCodes.Ldarg_0);
            ctorIL.Emit(OpCodes.Ldarg_1);
            ctorIL.Emit(OpCodes.Stfld, fieldBuilder);
            ctorIL.Emit(OpCodes.Ret);

            //does the interface have any methods to emit?
            foreach (MethodInfo interfaceMethod in ifaceType.GetMethods())
            {
                MethodInfo foundMethod = FindMethod(implType, interfaceMethod); //get the matching method from the implementation
                // A single unmatched method abandons the whole proxy and returns null.
                if (foundMethod == null) return default(TInterface);

                ParameterInfo[] parameters = interfaceMethod.GetParameters();  //from ifaceType methodInfo

                //interface stuff
                MethodAttributes methodAttrs = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual;
                CallingConventions callConventions = CallingConventions.HasThis;
                MethodBuilder methodBuilder = typeBuilder.DefineMethod(interfaceMethod.Name, methodAttrs, callConventions, interfaceMethod.ReturnType, GetParameterTypes(parameters));

                ILGenerator methodIL = methodBuilder.GetILGenerator();
                methodIL.Emit(OpCodes.Ldarg_0);
                methodIL.Emit(OpCodes.Ldfld, fieldBuilder);

                // Arguments start at 1 because argument 0 is this; out and ref parameters pass
                // through as byref values.
                for (int i = 1; i <= parameters.Length; ++i)
                {
                    methodIL.Emit(OpCodes.Ldarg, i);
                }

                // Calls directly on the concrete handler type, whose method has the interface
                // method's parameter types.
                methodIL.Emit(OpCodes.Callvirt, foundMethod); // _handler.<foundMethod>(<arg_1.... arg_n>
                methodIL.Emit(OpCodes.Ret);
            }

            Type proxyType = typeBuilder.CreateType();
            // Calls the one-argument constructor emitted above, which stores the handler.
            return (TInterface)Activator.CreateInstance(proxyType, implementation);
        }

        private static Type[] GetParameterTypes(ParameterInfo[] parameters)
        {
            Type[] types = new Type[parameters.Length];
            for (int i = 0; i < parameters.Length; ++i)
            {
                types[i] = parameters[i].ParameterType;
            }
            return types;
        }

        private static MethodInfo FindMethod(Type typeToSearch, MethodInfo interfaceMethod)
        {
            MethodInfo[] handlerMethods = typeToSearch.GetMethods();
            foreach (MethodInfo handlerMethod in handlerMethods)
            {
                if (handlerMethod.IsPublic && (handlerMethod.Name == interfaceMethod.Name))
                {
                    ParameterInfo[] handlerParams = handlerMethod.GetParameters();
                    ParameterInfo[] interfaceParams = interfaceMethod.GetParameters();

                    if (handlerParams.Length == interfaceParams.Length)
                    {
                        bool sameTypes = true;
                        for (int i = 0; i < handlerParams.Length; ++i)
                        {
                            if (!handlerParams[i].ParameterType.Equals(interfaceParams[i].ParameterType)) { sameTypes = false; break; }
                        }
                        // The first public method with the same name and the same parameter types
                        // is returned.
                        if (sameTypes) return handlerMethod;
                    }
                }
            }
            return null;
        }
    }

}
