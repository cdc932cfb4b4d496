/*
 * Plain data holder: a name and three ArrayLists, all left null by the constructor.
 */
using System.Collections;
namespace obrenex
{
    public class LayerLayout
    {
        public string name;
        public ArrayList fontblock;
        public ArrayList fixedLayout;
        public ArrayList userLayout;

        public LayerLayout()
        {
        }
    }
}
