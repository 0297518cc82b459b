// Stand-in for UnityEngine.AndroidJavaObject, AndroidJavaClass and AndroidJNI (Unity engine): a
// Java class name reaches a C# class that the player registers (the Android host stand-in);
// CallStatic calls its public static method of that name.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        internal static readonly Dictionary<string, Type> classes = new Dictionary<string, Type>();
        readonly Type type;
        readonly string javaName;

        public AndroidJavaObject(string className, params object[] args)
        {
            type = Resolve(className);
            javaName = className;
            // The new instance is thrown away, so the object keeps only its class. In Unity the
            // object holds the Java instance it created.
            Activator.CreateInstance(type, args);
        }
        internal AndroidJavaObject(Type type, string javaName) { this.type = type; this.javaName = javaName; }

        internal static Type Resolve(string className)
        {
            lock (classes)
                if (classes.TryGetValue(className, out var t)) return t;
            throw new Exception("java.lang.ClassNotFoundException: " + className);
        }

        public void CallStatic(string methodName, params object[] args) { Invoke(methodName, args); }
        public T CallStatic<T>(string methodName, params object[] args)
        {
            object r = Invoke(methodName, args);
            if (r == null) return default(T);
            if (typeof(T) == typeof(AndroidJavaObject) && !(r is AndroidJavaObject)) r = new AndroidJavaObject(r.GetType(), javaName);
            return r is T t ? t : (T)Convert.ChangeType(r, typeof(T));
        }

        object Invoke(string name, object[] args)
        {
            args = args ?? new object[0];
            MethodInfo found = null;
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != name || m.GetParameters().Length != args.Length) continue;
                found = m;
                if (Fits(m.GetParameters(), args)) break;
            }
            if (found == null) throw new Exception("java.lang.NoSuchMethodError: no static method with name='" + name + "' in class " + javaName);
            var ps = found.GetParameters();
            var call = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
                call[i] = args[i] == null || ps[i].ParameterType.IsInstanceOfType(args[i]) ? args[i] : Convert.ChangeType(args[i], ps[i].ParameterType);
            try { return found.Invoke(null, call); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
        static bool Fits(ParameterInfo[] ps, object[] args)
        {
            for (int i = 0; i < ps.Length; i++)
                if (args[i] == null ? ps[i].ParameterType.IsValueType : !ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
            return true;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(Resolve(className), className) { }

        /// <summary>Stand-in only: the C# class whose public static methods answer calls to the Java class.</summary>
        public static void Register(string javaClassName, Type type)
        {
            lock (classes) classes[javaClassName] = type;
        }
    }

    public static class AndroidJNI
    {
        /// <summary>
        /// This always returns 0 and attaches nothing. Unity's call attaches the current thread to
        /// the Java VM.
        /// </summary>
        public static int AttachCurrentThread() { return 0; }
    }
}
