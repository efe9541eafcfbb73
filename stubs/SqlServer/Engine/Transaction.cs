// Part of the SQL Server stand-in: a transaction a connection began (transaction-manager request):
// the undo steps of its changes, run backwards on rollback.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SqlServer.Engine
{
    public sealed class Transaction
    {
        private static long _lastDescriptor;

        /// <summary>The transaction of the request being run (requests run one at a time).</summary>
        [ThreadStatic] public static Transaction Current;

        public readonly long Descriptor = Interlocked.Increment(ref _lastDescriptor);
        private readonly List<Action> _undo = new List<Action>();

        public static void Record(Action undo) => Current?._undo.Add(undo);

        public void Rollback()
        {
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            _undo.Clear();
        }
    }
}
