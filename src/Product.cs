/*
 * Names the product and gives the version that update checks compare against.
 */
namespace Valrito.AutoReply
{
    internal static class Product
    {
        public const string Name = "914 Auto Reply for Outlook";
        public const string Version = "1.0.0";
    }
}
