/*
 * Forwards taps to one pet while this component is enabled. It listens to a global tap event, and
 * Init must run before any tap arrives.
 */
using HedgehogTeam.EasyTouch;
using UnityEngine;

public class PetInputHandle : MonoBehaviour
{
    private PetBase pet;
    private PetController petController;

    public void Init(PetBase pet, PetController petController)
    {
        this.pet = pet;
        this.petController = petController;
    }
    
    void OnEnable()
    {
        SubscribeEvent();
    }

    void OnDisable()
    {
        UnsubscribeEvent();
    }

    void OnDestroy()
    {
        // Removing a handler that is not subscribed does nothing, so this is harmless after
        // OnDisable.
        UnsubscribeEvent();
    }
	//点击
	void On_SimpleTap(Gesture gesture)
	{
		// Every enabled handle gets each tap. The room corrects the target, so only the tapped pet
		// responds.
		var correctTarget = petController.roomer.roomInputHandle.CorrectGestureTarget(gesture);
		if (correctTarget == null) { return; }
		if (correctTarget == this.gameObject)
		{
			pet.OnSimpleTap();
		}
	}
	// 事件监听
	void SubscribeEvent()
    {
		EasyTouch.On_SimpleTap += On_SimpleTap;
    }
    void UnsubscribeEvent()
    {
        EasyTouch.On_SimpleTap -= On_SimpleTap;


    }
}
