/*
 * Only loads the page's markup; no logic of its own.
 */
using System.Windows.Controls;

namespace BrabeVio.Views
{
    public partial class AchievementsPage : UserControl
    {
        public AchievementsPage()
        {
            InitializeComponent();
        }
    }
}
