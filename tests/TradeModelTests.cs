/*
 * Checks that changing a TradeModel's Type updates its TypeColor and reports that change through
 * PropertyChanged.
 */
using System.Collections.Generic;
using Xunit;

namespace CSharpDashboard.Tests
{
    public class TradeModelTests
    {
        [Fact]
        public void TypeSetsSideColorAndRaisesTypeColorChange()
        {
            var trade = new TradeModel { Type = "BUY" };
            var raised = new List<string>();
            // Subscribing after the initializer means only notifications from the later SELL
            // assignment are recorded.
            trade.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            Assert.Equal("#3FB950", trade.TypeColor);

            trade.Type = "SELL";

            Assert.Equal("#F85149", trade.TypeColor);
            Assert.Contains("TypeColor", raised);
        }
    }
}
