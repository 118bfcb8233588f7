/*
 * Runs a delegate on a thread-pool thread so the caller returns at once and never waits for the
 * result. FireAndForget packs the delegate and its arguments into a TargetInfo and queues it with
 * one cached WaitCallback. On a pool thread, InvokeDelegate unpacks that state and calls the
 * delegate late-bound.
 */
using System;
using System.Threading;

namespace Peltevel.Gov.OBBERIA.EC.Utilities
{
    /// <summary>
    /// This will provide helper methods for multi threading.
    /// </summary>
    public sealed class AsyncHelper
    {
        #region Private MemberVariable
        private static WaitCallback _InvokeDelegateCallback = new WaitCallback(InvokeDelegate);
        #endregion

        #region private constructor
        private AsyncHelper()
        {
        }
        #endregion

        #region Public Method
        public static void FireAndForget(Delegate del, params Object[] args)
        {
            ThreadPool.QueueUserWorkItem(_InvokeDelegateCallback, new TargetInfo(del, args));
        }

        private static void InvokeDelegate(Object state)
        {
            TargetInfo ti = (TargetInfo)state;
            // DynamicInvoke checks the arguments only at run time, and the return value is
            // discarded.
            ti.Target.DynamicInvoke(ti.Args);
        }

        private class TargetInfo
        {
            internal readonly Delegate Target;
            internal readonly Object[] Args;

            internal TargetInfo(Delegate d, Object[] args)
            {
                Target = d;
                Args = args;
            }
        }
        #endregion
    }
}
