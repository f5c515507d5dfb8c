// Stand-in for the host game's grab and cart classes; the game's own logic is not rebuilt.
using Photon.Pun;
using UnityEngine;

public class PhysGrabCart : MonoBehaviour
{
    private void Start()
    {
    }
}

public class PhysGrabber : MonoBehaviourPun
{
    public Transform grabbedObjectTransform;

    private void Update()
    {
    }
}

public class PhysGrabInCart : MonoBehaviour
{
}

public class PhysGrabObject : MonoBehaviour
{
    private float? massBefore;
    // The last value and duration given to each override, for the host to read.
    public (float value, float duration) minGrabStrength, grabStrength, drag, angularDrag;

    public void OverrideMass(float value, float duration)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        massBefore ??= rb.mass;
        rb.mass = value;
    }

    public void ResetMass()
    {
        if (massBefore.HasValue) GetComponent<Rigidbody>().mass = massBefore.Value;
        massBefore = null;
    }

    public void OverrideMinGrabStrength(float value, float duration) { minGrabStrength = (value, duration); }
    public void OverrideGrabStrength(float value, float duration) { grabStrength = (value, duration); }
    public void OverrideDrag(float value, float duration) { drag = (value, duration); }
    public void OverrideAngularDrag(float value, float duration) { angularDrag = (value, duration); }
}
