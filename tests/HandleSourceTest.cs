/*
 * Checks that HandleSource raises PropertyChanged for Value when its handle changes and on every
 * Refresh, but not when the same handle is set again.
 */
using System;
using System.Collections.Generic;
using EDIs.Bridge.Model;
using Xunit;

namespace Tests
{
    public class HandleSourceTest
    {
        [Fact]
        public void AnnouncesValueOnNewHandleAndOnRefresh()
        {
            HandleSource source = new HandleSource();
            List<string> announced = new List<string>();
            source.PropertyChanged += (sender, e) => announced.Add(e.PropertyName);

            Assert.Null(source.Value);

            source.HWnd = new IntPtr(0x10);
            Assert.Equal(new[] { "Value" }, announced);

            // Setting an equal handle must announce nothing, so the list still holds only one
            // entry.
            source.HWnd = new IntPtr(0x10);
            Assert.Equal(new[] { "Value" }, announced);

            source.Refresh();
            Assert.Equal(new[] { "Value", "Value" }, announced);
        }
    }
}
