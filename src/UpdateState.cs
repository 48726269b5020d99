/*
 * Declares a callback type that takes no arguments and returns nothing.
 */
namespace TdxBanlv
{
    public delegate void UpdateState();
}
