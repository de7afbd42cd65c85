namespace SignalStudio
{
    using System;

    /// <summary>
    /// Null-propagating helpers for chaining. Each returns early on a null input without calling
    /// the delegate.
    /// </summary>
    public static class NullChecks
    {

        /// <summary>
        /// Executes the expression when the source instance is not null
        /// </summary>
        /// <example>
        /// var fooBarText = _source.With(x => x.Foo.Bar.Text);
        /// if (fooBarText != null) {...}
        /// </example>
        /// <typeparam name="TInput">Instance type</typeparam>
        /// <typeparam name="TResult">Expression return type</typeparam>
        /// <param name="input">Source input</param>
        /// <param name="evaluator">Expression to be evaluated</param>
        /// <returns>The return value of the expression if input if not null. Otherwise null</returns>
        public static TResult With<TInput, TResult>(this TInput input, Func<TInput, TResult> evaluator)
            where TInput : class
            where TResult : class
        {
            // A non-null input can still give null, because the evaluator's result is returned
            // unchanged.
            if (input == null)
                return null;
            return evaluator(input);
        }

        /// <summary>
        /// Evaluates the expression and returns a value when the source instance is not null
        /// </summary>
        /// <example>
        /// decimal result = _source.Return(x => x.Other.Text.Length, -1);
        /// </example>
        /// <remarks>
        /// For funky logic, the failure value could be one from another variable or a nested Return statement.
        /// </remarks>
        /// <typeparam name="TInput">Instance type</typeparam>
        /// <typeparam name="TResult">Expression return type</typeparam>
        /// <param name="input">Source input</param>
        /// <param name="evaluator">Expression to be evaluated</param>
        /// <param name="failureValue">The return value when the source is null</param>
        /// <returns>The return value of the expression if input is not null. Otherwise <paramref name="failureValue"/></returns>
        public static TResult Return<TInput, TResult>(this TInput input, Func<TInput, TResult> evaluator, TResult failureValue) where TInput : class
        {
            // failureValue is evaluated by the caller before this runs, even when input is not
            // null.
            if (input == null)
                return failureValue;
            return evaluator(input);
        }

        /// <summary>
        /// Tests a condition and returns null if it fails
        /// </summary>
        /// <example>
        /// var newArgs = e.If(x => !string.IsNullOrEmpty(x.Text));
        /// if (newArgs != null)
        ///   string Text
        /// </example>
        /// <typeparam name="TInput">Instance type</typeparam>
        /// <param name="input">Instance of <typeparamref name="TInput"/></param>
        /// <param name="evaluator">Function to evaluate</param>
        /// <returns>Instance of <typeparamref name="TInput"/> if the condition passes, otherwise null</returns>
        public static TInput If<TInput>(this TInput input, Func<TInput, bool> evaluator)
            where TInput : class
        {
            // The short-circuit means the evaluator never receives null.
            if (input == null || !evaluator(input))
                return null;
            return input;
        }


        /// <summary>
        /// Tests a condition and returns null if it succeeds
        /// </summary>
        /// <example>
        /// var newArgs = e.Unless(x => !string.IsNullOrEmpty(x.Text));
        /// if (newArgs == null)
        ///   string is empty
        /// </example>
        /// <typeparam name="TInput">Instance type</typeparam>
        /// <param name="input">Instance of <typeparamref name="TInput"/></param>
        /// <param name="evaluator">Function to evaluate</param>
        /// <returns>Instance of <typeparamref name="TInput"/> if the condition fails, otherwise null</returns>
        public static TInput Unless<TInput>(this TInput input, Func<TInput, bool> evaluator)
            where TInput : class
        {
            // Returns null both for a null input and when the condition holds, so callers cannot
            // tell these cases apart.
            if (input == null || evaluator(input))
                return null;
            return input;
        }

        /// <summary>
        /// Guarded action that will execute when the input is not null
        /// </summary>
        /// <param name="input">Instance of <typeparamref name="TInput"/></param>
        /// <param name="action">Action to be performed</param>
        /// <returns>The instance of the <typeparamref name="TInput"/> action input, if it was not null.</returns>
        public static TInput Do<TInput>(this TInput input, Action<TInput> action)
            where TInput : class
        {
            // Returns the same instance so further calls can chain on it.
            if (input == null)
                return null;
            action(input);
            return input;
        }
    }
}
