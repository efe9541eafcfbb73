/*
 * Declares the Windows Task Scheduler COM interfaces used to read scheduled tasks. Control starts
 * at ITaskService, which must be connected before GetFolder returns an ITaskFolder for a path. A
 * folder yields its subfolders and its registered tasks as collections that foreach can walk. Each
 * IRegisteredTask exposes its name, path, state, enabled flag, last and next run times and last
 * result. TypeIdentifier lets the runtime treat each declaration as the same type as any interop
 * declaration with the same GUID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    [ComImport, Guid("86627EB4-42A7-41E4-A4D9-AC33A72F2D52"), DefaultMember("Item"), TypeIdentifier]
    public interface IRegisteredTaskCollection : IEnumerable
    {
        [DispId(1610743808)]
        int Count { [return: MarshalAs(UnmanagedType.U4)] [DispId(1610743808), MethodImpl(MethodImplOptions.InternalCall)] get; }
        /// <summary>
        /// Reserves one vtable slot so GetEnumerator keeps its native COM position; removing or
        /// reordering members in these interfaces shifts the slots and calls a different native
        /// method.
        /// </summary>
        void _VtblGap1_1();

        /// <summary>
        /// DispId -4 is the standard enumerator id; the custom marshaler wraps the returned COM
        /// IEnumVARIANT as an IEnumerator, which is what lets foreach walk the collection.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")] [DispId(-4), MethodImpl(MethodImplOptions.InternalCall)]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC"), DefaultMember("Path"), TypeIdentifier]

    public interface ITaskFolder
    {
        [DispId(1)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(0)]
        string Path { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// Skips one slot so GetFolders stays at its native position.
        /// </summary>
        void _VtblGap1_1();

        [return: MarshalAs(UnmanagedType.Interface)] [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        ITaskFolderCollection GetFolders([In] int flags);

        /// <summary>
        /// Skips three slots so GetTasks stays at its native position.
        /// </summary>
        void _VtblGap2_3();

        [return: MarshalAs(UnmanagedType.Interface)] [DispId(8), MethodImpl(MethodImplOptions.InternalCall)]
        IRegisteredTaskCollection GetTasks([In] int flags);
    }

    [ComImport, DefaultMember("Item"), Guid("79184A66-8664-423F-97F1-637356A5D812"), TypeIdentifier]
    public interface ITaskFolderCollection : IEnumerable
    {
        void _VtblGap1_2();
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")] [DispId(-4), MethodImpl(MethodImplOptions.InternalCall)]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E"), DefaultMember("Path"), TypeIdentifier]
    public interface IRegisteredTask
    {

        [DispId(1)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(0)]
        string Path { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(2)]
        _TASK_STATE State { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// Settable, so assigning it enables or disables the registered task in the scheduler.
        /// </summary>
        [DispId(3)]
        bool Enabled { [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] set; }

        void _VtblGap1_3();

        [DispId(8)]
        DateTime LastRunTime { [DispId(8), MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(9)]
        int LastTaskResult { [DispId(9), MethodImpl(MethodImplOptions.InternalCall)] get; }

        void _VtblGap2_1();

        [DispId(12)]
        DateTime NextRunTime { [DispId(12), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }

    [ComImport, DefaultMember("TargetServer"), Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85"), TypeIdentifier]
    public interface ITaskService
    {

        [return: MarshalAs(UnmanagedType.Interface)] [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        ITaskFolder GetFolder([In, MarshalAs(UnmanagedType.BStr)] string Path);

        void _VtblGap1_2();

        /// <summary>
        /// Must be called before GetFolder. Each argument travels as a VARIANT; omitted ones
        /// connect to the local machine under the caller's account.
        /// </summary>
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        void Connect([In,Optional,MarshalAs(UnmanagedType.Struct)] object serverName, [In,Optional,MarshalAs(UnmanagedType.Struct)] object user, [In,Optional,MarshalAs(UnmanagedType.Struct)] object domain, [In,Optional,MarshalAs(UnmanagedType.Struct)] object password);

        void _VtblGap2_1();

        [DispId(0)]
        string TargetServer { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }

    /// <summary>
    /// Members take the implicit values 0 to 4, which must line up with the native state codes;
    /// inserting or reordering names would misread every task's State.
    /// </summary>
    [TypeIdentifier("e34cb9f1-c7f7-424c-be29-027dcc09363a", "TaskScheduler._TASK_STATE")]
    public enum _TASK_STATE
    {
        TASK_STATE_UNKNOWN, TASK_STATE_DISABLED, TASK_STATE_QUEUED, TASK_STATE_READY, TASK_STATE_RUNNING
    }
}
