/*
 * Checks that JsonValueConverter leaves null members out of its output and that its size value
 * equals the byte count. Deserializing the bytes restores the value that was set and leaves the
 * omitted member null.
 */
using System.Text;
using Xunit;

namespace SVNLib.Tests
{
    public class JsonValueConverterTests
    {
        [Fact]
        public void DefaultsAreLeftOutAndComeBackAsDefaults()
        {
            var converter = new JsonValueConverter();
            long size;
            byte[] bytes = converter.SerializeCore(new Result { StatusCode = 2, Message = null }, out size);

            // TrimStart removes a possible UTF-8 byte order mark before the text is compared.
            Assert.Equal("{\"StatusCode\":2}", Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            Assert.Equal(bytes.Length, size);
            var result = (Result)converter.DeserializeCore(typeof(Result), bytes);
            Assert.Equal(2, result.StatusCode);
            Assert.Null(result.Message);
        }
    }
}
