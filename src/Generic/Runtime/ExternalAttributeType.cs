/*
 * Lists four kinds of external attribute, implicitly numbered from zero.
 */
namespace Melreza.Common.Generic.Runtime
{
    public enum ExternalAttributeType
    {
        /// <summary>
        /// As value zero, Product is the enum's default.
        /// </summary>
        Product,

        User,

        Basket,

        Order
    }
}
