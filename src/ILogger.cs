/*
 * Leveled logging with a composite format string; callers cast TraceLevel to int.
 */
using System;

namespace BradaVia.P4Vs
{
    public interface ILogger
    {
        void WriteLine(int level, string format , params Object[] args  );
        void Write(int level, string format, params Object[] args);
    }
}
