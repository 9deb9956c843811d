namespace BelneVan.Adem.Agents.IO.NamedPipeTools;

using System.Linq.Expressions;
using StreamJsonRpc;

public static partial class Basic
{
    /// <summary>
    ///     One JSON-RPC connection over a pipe: calls to the peer's <typeparamref name="T" /> go out through
    ///     Invoke (a call written as an expression, sent by method name and argument values) or Callback (a proxy,
    ///     for interfaces whose methods return tasks).
    /// </summary>
    public sealed class Outbound<T> : IDisposable where T : class
    {
        private readonly JsonRpc rpc;
        private T? callback;

        public Outbound(JsonRpc rpc) => this.rpc = rpc;

        public T Callback => callback ??= rpc.Attach<T>();

        /// <summary>
        ///     Completes when the connection ends.
        /// </summary>
        public Task Completion => rpc.Completion;

        public Task Invoke(Expression<Action<T>> call, CancellationToken token)
        {
            var (name, arguments) = Describe(call.Body);
            return rpc.InvokeWithCancellationAsync(name, arguments, token);
        }

        public Task<TResult> Invoke<TResult>(Expression<Func<T, TResult>> call, CancellationToken token)
        {
            var (name, arguments) = Describe(call.Body);
            return rpc.InvokeWithCancellationAsync<TResult>(name, arguments, token);
        }

        /// <summary>
        ///     Runs until the connection ends or <paramref name="token" /> is cancelled.
        /// </summary>
        public Task Run(CancellationToken token) => rpc.Completion.WaitAsync(token);

        public void Dispose() => rpc.Dispose();

        private static (string Name, object?[] Arguments) Describe(Expression body)
        {
            if (body is not MethodCallExpression { Object: ParameterExpression } call)
            {
                throw new ArgumentException($"'{body}' is not a call of a method of {typeof(T).Name}.");
            }

            var arguments = call.Arguments.Select(a => Expression.Lambda(Expression.Convert(a, typeof(object))).Compile().DynamicInvoke()).ToArray();
            return (call.Method.Name, arguments);
        }
    }
}
