// Stand-in for VALNEVIK.ARLive.Dynamic (the product's dynamic type assembly): new instances of an
// interface with settable properties, made from a class emitted through System.Reflection.Emit
// whose public members are just the interface's properties.
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace VALNEVIK.ARLive.Dynamic
{
    public static class ARLiveDynamicType<T>
    {
        private static readonly Type InstanceType = EmitInstanceType();

        public static T NewInstance()
        {
            return (T)Activator.CreateInstance(InstanceType);
        }

        /// <summary>A class that implements T (and the interfaces it extends) with a field behind
        /// each property.</summary>
        private static Type EmitInstanceType()
        {
            var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("ARLiveDynamic." + typeof(T).FullName), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("ARLiveDynamic");
            var type = module.DefineType(typeof(T).FullName + "Instance", TypeAttributes.Public | TypeAttributes.Class, typeof(object), new[] { typeof(T) });
            const MethodAttributes accessorAttributes = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final |
                MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.NewSlot;

            foreach (var property in new[] { typeof(T) }.Concat(typeof(T).GetInterfaces()).SelectMany(i => i.GetProperties()))
            {
                var field = type.DefineField("_" + property.Name, property.PropertyType, FieldAttributes.Private);
                var emitted = type.DefineProperty(property.Name, PropertyAttributes.None, property.PropertyType, null);

                var getter = type.DefineMethod("get_" + property.Name, accessorAttributes, property.PropertyType, Type.EmptyTypes);
                var il = getter.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldfld, field);
                il.Emit(OpCodes.Ret);
                emitted.SetGetMethod(getter);

                var setter = type.DefineMethod("set_" + property.Name, accessorAttributes, null, new[] { property.PropertyType });
                il = setter.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Stfld, field);
                il.Emit(OpCodes.Ret);
                emitted.SetSetMethod(setter);
            }

            return type.CreateType();
        }
    }
}
