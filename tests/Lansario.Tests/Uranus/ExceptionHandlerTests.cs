using System;
using Galdabex.Uranus.Framework.Exception;
using Xunit;

namespace Lansario.Tests.Uranus
{
    /// <summary>
    /// Policies of the test App.config: "Default" logs and rethrows every exception, and swallows ArgumentException.
    /// </summary>
    public class ExceptionHandlerTests
    {
        [Fact]
        public void HandleException_TellsWhetherToRethrow_FromTheClosestConfiguredType()
        {
            Assert.True(ExceptionHandler.HandleException(new InvalidOperationException("x")));
            Assert.False(ExceptionHandler.HandleException(new ArgumentNullException("x")));
            Assert.True(ExceptionHandler.HandleException(new InvalidOperationException("x"), LayerPolicy.BusinessLogic));
        }
    }
}
