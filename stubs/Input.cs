// Stand-in for Unity's Input System: the host sets the mouse's buttons.
namespace UnityEngine.InputSystem;

public class Mouse
{
    public static Mouse current = new();
    public ButtonControl rightButton = new();
}

public class ButtonControl
{
    public bool isPressed;
}
