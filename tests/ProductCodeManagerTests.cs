using System;
using System.IO;
using FontUtility;
using Xunit;

namespace FontInstaller.Tests
{
    public class ProductCodeManagerTests
    {
        [Fact]
        public void LoadsFontTableAndRefusesMalformedKeys()
        {
            // ProductCodeManager splits the exe's path on '\': off Windows it opens this name in the current folder.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(ProductCodeManagerTests).Assembly.Location), "fontdata", "tbl_font.pelsalia"), @"fontdata\tbl_font.pelsalia", true);

            // Two groups are refused as malformed before any checksum is computed.
            Assert.Throws<ArgumentException>(() => ProductCodeManager.DecryptRegistrationKey("FFFFFF-FFFFFF"));
            // Three well-formed groups pass the format check but fail the checksum, with this
            // exact message.
            var error = Assert.Throws<ApplicationException>(() => ProductCodeManager.DecryptRegistrationKey("FFFFFF-FFFFFF-FFFFFF"));
            Assert.Equal("インストールキーのチェックサムが一致しません。", error.Message);
        }
    }
}
