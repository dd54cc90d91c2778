namespace RALRAREX.Common
{
    /// <summary>
    /// A node of a singly linked list.
    /// </summary>
    public class ListNode<T>
    {
        public T Value;
        public ListNode<T> Link;
    }
}
