// Stand-in for the game's the player avatar, its controller, health and parts.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
}

public class PlayerAvatarVisuals : MonoBehaviour
{
}

public class PlayerCollision : MonoBehaviour
{
}

public class PlayerCollisionStand : MonoBehaviour
{
}

public class PlayerController : MonoBehaviour
{
}

public class PlayerDeathHead : MonoBehaviour
{
}

public class PlayerHealth : MonoBehaviour
{
}

public class PlayerTumble : MonoBehaviour
{
}

public class FlashlightController : MonoBehaviour
{
}

public class CameraZoom : MonoBehaviour
{
}

public class SpectateCamera : MonoBehaviour
{
}

public class AudioListenerFollow : MonoBehaviour
{
}

public class InputManager : MonoBehaviour
{
}

public class MapToolController : MonoBehaviour
{
}

public class CameraPosition : MonoBehaviour
{
}

public class CameraCrouchPosition : MonoBehaviour
{
}

public class CameraCrawlPosition : MonoBehaviour
{
}

public class CameraShake : MonoBehaviour
{
}
