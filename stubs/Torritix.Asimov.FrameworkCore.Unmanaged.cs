// Stand-in for the Torritix.Asimov.FrameworkCore.Unmanaged helpers: unmanaged memory that reads
// as an IntPtr and is freed on Dispose.
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Torritix.Asimov.FrameworkCore.Unmanaged
{
    public abstract class UnmanagedBuffer : IDisposable
    {
        private IntPtr _Pointer;

        /// <summary>A zero size allocates nothing and reads as IntPtr.Zero.</summary>
        protected UnmanagedBuffer(int size)
        {
            _Pointer = size == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(size);
        }

        protected UnmanagedBuffer(IntPtr pointer)
        {
            _Pointer = pointer;
        }

        public static implicit operator IntPtr(UnmanagedBuffer buffer)
        {
            return buffer._Pointer;
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(_Pointer);
            _Pointer = IntPtr.Zero;
        }
    }

    public class HGlobalBuffer : UnmanagedBuffer
    {
        public HGlobalBuffer(int size) : base(size)
        {
        }

        public HGlobalBuffer(byte[] bytes) : base(bytes.Length)
        {
            Marshal.Copy(bytes, 0, this, bytes.Length);
        }
    }

    /// <summary>A zero-terminated UTF-16 string.</summary>
    public class HGlobalString : UnmanagedBuffer
    {
        public HGlobalString(string text) : base(Marshal.StringToHGlobalUni(text))
        {
        }
    }

    /// <summary>
    /// A copy of a structure whose size field, named by the selector, is set to the structure's
    /// size on every write.
    /// </summary>
    public class HGlobalStructure<T> : UnmanagedBuffer where T : struct
    {
        private readonly FieldInfo _SizeField;

        public HGlobalStructure(Expression<Func<T, int>> sizeSelector, T value) : this(sizeSelector, ref value)
        {
        }

        public HGlobalStructure(Expression<Func<T, int>> sizeSelector, ref T value) : base(Marshal.SizeOf<T>())
        {
            _SizeField = (FieldInfo)((MemberExpression)sizeSelector.Body).Member;
            Update(ref value);
        }

        public T AsStructure()
        {
            return Marshal.PtrToStructure<T>(this);
        }

        public void Update(ref T value)
        {
            object boxed = value;
            _SizeField.SetValue(boxed, Marshal.SizeOf<T>());
            value = (T)boxed;
            Marshal.StructureToPtr(value, this, false);
        }
    }
}
