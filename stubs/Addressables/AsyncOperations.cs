// Stand-in for Unity: Addressables operation handles (operations complete at once).
using System;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    // The operation behind its handles; they stay valid until it is released.
    internal sealed class StandInOperation
    {
        internal object result;
        internal AsyncOperationStatus status;
        internal bool released;
    }

    public struct AsyncOperationHandle
    {
        internal readonly StandInOperation operation;

        internal AsyncOperationHandle(StandInOperation operation)
        {
            this.operation = operation;
        }

        public bool IsValid()
        {
            return operation != null && !operation.released;
        }

        public AsyncOperationHandle<T> Convert<T>()
        {
            return new AsyncOperationHandle<T>(operation);
        }
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal readonly StandInOperation operation;

        internal AsyncOperationHandle(StandInOperation operation)
        {
            this.operation = operation;
        }

        private StandInOperation Operation =>
            IsValid() ? operation : throw new InvalidOperationException("Attempting to use an invalid operation handle.");

        public TObject Result => (TObject)Operation.result;
        public AsyncOperationStatus Status => Operation.status;
        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(Result);

        public bool IsValid()
        {
            return operation != null && !operation.released;
        }

        public TObject WaitForCompletion()
        {
            return Result;
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle)
        {
            return new AsyncOperationHandle(handle.operation);
        }
    }
}
