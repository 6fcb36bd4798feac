/*
 * Plain data holder with public fields: an angle range, a minimum score, two-element detection
 * setting arrays, a point size and a flag defaulting to false.
 */
namespace ToolDll
{
    public class Model_Property
    {
        public double Create_Model_AngleStart;
        public double Create_Model_AngleExtent;
        public  double minScore;
        public int[] Elements = new int[2];
        public int[] DetectHeight = new int[2];
        public int[] DetectWidth = new int[2];
        public int[] Threshold = new int[2];
        public string[] Transition = new string[2];
        public int Point_Size;
        public bool IsModelOrLine = false;

    }
}
