// Stand-in of the host's SDK: COM access. There is no COM here: every application counts as not running.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>Throws what Windows gives for an application that is not running (MK_E_UNAVAILABLE).</summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"{progId} is not running. (0x800401E3 (MK_E_UNAVAILABLE))", unchecked((int)0x800401E3));
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic ToDynamicWrapper(object target) => new ReflectionDynamicWrapper(target);

        public static dynamic Wrap(object target) => new ReflectionDynamicWrapper(target);

        /// <summary>Reads properties and calls methods of an object through late binding.</summary>
        private class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object? result)
            {
                result = Invoke(binder.Name, BindingFlags.GetProperty, []);
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
            {
                result = Invoke(binder.Name, BindingFlags.InvokeMethod, args);
                return true;
            }

            private object? Invoke(string name, BindingFlags flags, object?[]? args)
            {
                try
                {
                    return target.GetType().InvokeMember(name, flags, null, target, args);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    throw e.InnerException;
                }
            }
        }
    }
}
