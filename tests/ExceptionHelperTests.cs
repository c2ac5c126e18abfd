/*
 * Checks that LineNumber on a caught exception returns, as text, the source line of the throw
 * statement.
 */
using System;
using System.Runtime.CompilerServices;
using Xunit;

public class ExceptionHelperTests
{
    [Fact]
    public void LineNumberIsTheLineWhereTheExceptionWasThrown()
    {
        try
        {
            throw new InvalidOperationException(ThrownOn());
        }
        catch (Exception ex)
        {
            Assert.Equal(ex.Message, ex.LineNumber());
        }
    }

    /// <summary>
    /// CallerLineNumber fills in the line of the call site, which is the throw line.
    /// </summary>
    private static string ThrownOn([CallerLineNumber] int line = 0) => line.ToString();
}
