/*
 * Holds static control state: a busy flag starting false, a status starting at -2, and two
 * initially empty ArrayLists.
 */
using System.Windows.Forms;
using System.Collections;
using System.Management ;
using Microsoft.Win32;

namespace Notebook_Hardware_Control
{ 
 public class SystemControl  
 {
    public struct ControlState
    {
        public int Code ;   
        public bool Enabled ;   
    }

    private static bool busy = false;

    public static int Status = -2;

    private static ArrayList firstList = new ArrayList();

    private static ArrayList secondList = new ArrayList();
   }
}
