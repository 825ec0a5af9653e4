// Stand-in for the Android platform: Java.Lang.Object, the base of every platform object and of the
// app's listeners, with the little Java interop the app calls.
using Android.Runtime;

namespace Java.Lang
{
    public interface ICharSequence : IJavaObject
    {
    }

    public class Object : IJavaObject, IDisposable
    {
        private static long _NextHandle;

        // A boxed .NET value when the object stands for a Java value type (Integer, Float, String...).
        internal object _Value;

        public Object()
        {
            // Each object takes the next value of a process-wide counter as its handle here, not a
            // JNI reference to a Java object as in Xamarin.Android.
            Handle = (IntPtr)Interlocked.Increment(ref _NextHandle);
        }

        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
            // The ownership argument is ignored in this stub, and a zero handle is replaced by a
            // fresh counter value.
            Handle = handle != IntPtr.Zero ? handle : (IntPtr)Interlocked.Increment(ref _NextHandle);
        }

        internal Object(object value) : this()
        {
            _Value = value;
        }

        public IntPtr Handle { get; private set; }

        public bool IsDisposed { get; private set; }

        public Class Class => Class.FromType(_Value?.GetType() ?? GetType());

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Disposing here only sets the flag and the handle keeps its value, whereas
            // Xamarin.Android releases the Java reference and Handle then reads as zero.
            IsDisposed = true;
        }

        public override string ToString() => _Value != null ? Convert.ToString(_Value, System.Globalization.CultureInfo.InvariantCulture) : GetType().FullName + "@" + Handle.ToString("x");

        public override bool Equals(object obj) => _Value != null && obj is Object other ? _Value.Equals(other._Value) : base.Equals(obj);

        public override int GetHashCode() => _Value != null ? _Value.GetHashCode() : base.GetHashCode();

        public static implicit operator Object(int value) => new Object(value);
        public static implicit operator Object(long value) => new Object(value);
        public static implicit operator Object(float value) => new Object(value);
        public static implicit operator Object(double value) => new Object(value);
        public static implicit operator Object(bool value) => new Object(value);
        public static implicit operator Object(string value) => value == null ? null : new Object(value);

        public static explicit operator int(Object value) => Convert.ToInt32(value._Value);
        public static explicit operator long(Object value) => Convert.ToInt64(value._Value);
        public static explicit operator float(Object value) => Convert.ToSingle(value._Value);
        public static explicit operator double(Object value) => Convert.ToDouble(value._Value);
        public static explicit operator bool(Object value) => Convert.ToBoolean(value._Value);
        public static explicit operator string(Object value) => value?.ToString();
    }

    public class Throwable : System.Exception
    {
        public Throwable()
        {
        }

        public Throwable(string message) : base(message)
        {
        }
    }

    public class Exception : Throwable
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException()
        {
        }

        public RuntimeException(string message) : base(message)
        {
        }
    }

    public sealed class Class : Object
    {
        private Class(System.Type type)
        {
            Type = type;
        }

        internal System.Type Type { get; }

        public string Name => Type.FullName;

        public static Class FromType(System.Type type) => new Class(type);

        /// <summary>A field this class declares, by name, public or not.</summary>
        public Reflect.Field GetDeclaredField(string name) =>
            new(Type.GetField(name, Reflect.Field.Declared) ?? throw new NoSuchFieldException(name));

        /// <summary>A method this class declares, by name and parameter classes, public or not.</summary>
        public Reflect.Method GetDeclaredMethod(string name, params Class[] parameterTypes) =>
            new(Type.GetMethod(name, Reflect.Field.Declared, null, parameterTypes.Select(p => p.Type).ToArray(), null) ?? throw new NoSuchMethodException(name));
    }

    public sealed class Boolean : Object
    {
        /// <summary>The class of the primitive boolean.</summary>
        public static readonly Class Type = Class.FromType(typeof(bool));

        private Boolean()
        {
        }
    }

    public class ReflectiveOperationException : Exception
    {
        public ReflectiveOperationException(string message) : base(message)
        {
        }
    }

    public class NoSuchFieldException : ReflectiveOperationException
    {
        public NoSuchFieldException(string message) : base(message)
        {
        }
    }

    public class NoSuchMethodException : ReflectiveOperationException
    {
        public NoSuchMethodException(string message) : base(message)
        {
        }
    }
}

namespace Java.Lang
{
    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message)
        {
        }
    }

    public class ClassCastException : RuntimeException
    {
        public ClassCastException(string message) : base(message)
        {
        }
    }
}

namespace Java.Lang
{
    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }

    /// <summary>A Java string, as text handed to and from the platform.</summary>
    public sealed class String : Object, ICharSequence
    {
        public String(string value) : base(value)
        {
        }
    }
}

namespace Java.Lang
{
    public class IndexOutOfBoundsException : RuntimeException
    {
        public IndexOutOfBoundsException(string message) : base(message)
        {
        }
    }
}

namespace Java.Lang.Reflect
{
    using System.Reflection;

    public sealed class Field : Object
    {
        internal const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        private readonly FieldInfo _Field;

        internal Field(FieldInfo field)
        {
            _Field = field;
        }

        /// <summary>Must be set before a private field is read, as in Java.</summary>
        public bool Accessible { get; set; }

        public Object Get(Object obj)
        {
            if (!_Field.IsPublic && !Accessible)
            {
                throw new IllegalAccessException(_Field.Name);
            }

            var value = _Field.GetValue(_Field.IsStatic ? null : obj);
            return value as Object ?? (value == null ? null : new Object(value));
        }
    }

    public sealed class Method : Object
    {
        private readonly MethodInfo _Method;

        internal Method(MethodInfo method)
        {
            _Method = method;
        }

        public Object Invoke(Object obj, params Object[] args)
        {
            var values = args.Select(a => a?._Value ?? (object)a).ToArray();
            // No access check is made before invoking, unlike Java, where calling another class's
            // private method without setAccessible(true) throws IllegalAccessException; an
            // exception thrown by the method comes out wrapped in .NET's TargetInvocationException
            // rather than Java's InvocationTargetException.
            var result = _Method.Invoke(_Method.IsStatic ? null : obj, values);
            return result as Object ?? (result == null ? null : new Object(result));
        }
    }

    public class IllegalAccessException : ReflectiveOperationException
    {
        public IllegalAccessException(string message) : base(message)
        {
        }
    }
}
