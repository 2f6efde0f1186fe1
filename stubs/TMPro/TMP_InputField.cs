// Stand-in for TextMeshPro (TMPro): the text-entry field the mod looks for on the selected object.
namespace TMPro { public class TMP_InputField : UnityEngine.MonoBehaviour { } }
