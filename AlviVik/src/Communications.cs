/*
 * Hands out one lazily created instance through double-checked locking. The volatile field is
 * tested without the lock, then tested again inside it, so concurrent first callers still share a
 * single object. The private constructor prevents any other creation.
 */
using Plugin.BluetoothLE;
using System.Reactive.Linq;

namespace AlviVik
{
    public class Communications
    {
        private static volatile Communications commInstance;
        private static object lockingObject = new object();
        private Communications()
        {

        }

        public static Communications InstanceCreation()
        {
            if (commInstance == null)
                lock (lockingObject)
                    if (commInstance == null)
                    {
                         commInstance = new Communications();
                    }

            return commInstance;
        }


        public void DisplayMessage()
        { 
        }
    }
}
