/*
 * Debug panel where a tester types a pet type name and a numeric ID, then asks the room's pet
 * controller to spawn that pet and logs whether it worked. Every edit to the type field is matched
 * against each PetType's string form. A name that matches nothing leaves PetType.END, and the
 * spawn button refuses END.
 */
using UnityEngine;
using BraneRex;

public class AddPet_Debug : MonoBehaviour
{
    public RoomController roomer;

    private string petTypeName = "";
    private int petID;
    private PetType petType;
    void Start()
    {
        if (roomer == null)
        {
            roomer = GetComponent<RoomController>();
        }
        // Fills the text field from the default enum value, so the field and petType agree on the
        // first frame.
        petTypeName = petType.convertToString();

    }
    private void OnGUI()
    {
        if (roomer == null) return;
        GUILayout.BeginHorizontal();
        GUILayout.Label("宠物类型：");
        string temp_petTypeName = GUILayout.TextField(petTypeName, GUILayout.MinWidth(100));
        if (temp_petTypeName != petTypeName)
        {
            petTypeName = temp_petTypeName;
            bool changeSucc = false;
            // The match ignores case and stops at the first value below END that fits.
            for (int i = 0; i < (int)PetType.END; i++)
            {
                if (((PetType)i).convertToString().ToLower() == petTypeName.ToLower())
                {
                    petType = (PetType)i;
                    changeSucc = true;
                    break;
                }
            }
            if (!changeSucc)
            {
                petType = PetType.END;
            }
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("宠物ID：");
        string petIDstr = GUILayout.TextField(petID.ToString(), GUILayout.MinWidth(100));        
        try
        {
            // Input that does not parse, such as "12a", resets the ID to 0, and the field shows 0
            // on the next frame.
            petID = int.Parse(petIDstr);
        }
        catch
        {
            petID = 0;
        }
        GUILayout.EndHorizontal();
        
		if (GUILayout.Button("生成宠物"))
		{
            if (petType == PetType.END)
            {
                DebugE.LogError("宠物类型 填写错误");
                return;
            }
            roomer.petController.ApplyPet(petType, petID, (suc) => {
				if (suc)
				{
					DebugE.Log("宠物生成成功");
				}
				else
				{
					DebugE.LogError("宠物生成失败");
				}
            });
		}
	}
}
