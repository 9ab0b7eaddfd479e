/*
 * Stores and reads values with Regeditmgr and DeviceIdHelper under a fresh key for each test.
 * xUnit builds a new class instance for every test, so the GUID field changes each time. Dispose
 * removes HKCU\Software\<key> and everything below it when the test ends, whether it passed or
 * failed.
 */
using Microsoft.Win32;
using Rennevex.Common.Util;
using System;
using Xunit;

namespace Rennevex.Launcher.Tests.Common
{
    public class RegeditmgrTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format is 32 hex digits with no dashes, so separate runs and separate
        /// tests do not share a key.
        /// </summary>
        private readonly string key = "RennevexCommonTests_" + Guid.NewGuid().ToString("N");

        [Fact]
        public void SetValue_ThenReadValue_ReturnsValueOrDefault()
        {
            Assert.Equal("fallback", Regeditmgr.ReadValue(key, "install_dir", "fallback"));

            Regeditmgr.SetValue(key, "install_dir", @"C:\Games\x");
            // A second write to the same name replaces the first, so the read below must see only
            // "D:\Games\y".
            Regeditmgr.SetValue(key, "install_dir", @"D:\Games\y");

            Assert.Equal(@"D:\Games\y", Regeditmgr.ReadValue(key, "install_dir", "fallback"));
            Assert.Equal("fallback", Regeditmgr.ReadValue(key, "other", "fallback"));
        }

        [Fact]
        public void DeviceId_IsCreatedOnceAndStored()
        {
            string first = DeviceIdHelper.getDeviceId(key);

            // The id must be exactly 32 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{32}$", first);
            Assert.Equal(first, DeviceIdHelper.getDeviceId(key));
            Assert.Equal(first, Regeditmgr.ReadValue(key, "device_id", ""));
        }

        public void Dispose()
        {
            // With false, a key that was never created does not throw here.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + key, false);
        }
    }
}
