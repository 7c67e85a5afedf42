/*
 * A message object whose receivers can set IsHandled to mark it as consumed.
 */
namespace Graph3D
{
    public class BackPressedMessage
    {
        public BackPressedMessage() { }

        public bool IsHandled { get; set; }
    }
}
