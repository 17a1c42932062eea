/*
 * Declares a delegate type for methods that take no arguments and return nothing.
 */
namespace CrmToOnline.UserControls {
    public delegate void InvokeDelegate();
}
