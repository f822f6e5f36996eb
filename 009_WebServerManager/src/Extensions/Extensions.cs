/*
 * Gives a generic cast helper that returns the input as TOutput when it is that type, and null
 * otherwise, including for null input.
 */
using System;

namespace WebServerManager.Extensions
{
    public static class Extensions
    {
        public static TOutput Converter<TInput, TOutput>(TInput input) where TOutput : class
        {
            if (input is TOutput)
                return input as TOutput;
            else
                return default(TOutput);
        }
    }
}
