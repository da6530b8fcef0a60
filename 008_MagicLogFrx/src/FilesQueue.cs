/*
 * Singleton. The private constructor blocks outside creation, and the static constructor builds
 * the one instance and an empty string queue once, before the type is first used. Instance always
 * returns that same object.
 */
using System.Collections.Generic;

namespace MagicLogFrx
{
    internal sealed class FilesQueue
    {
        #region Constructor
        private FilesQueue() { }
        #endregion Constructor

        #region StaticMembers
        private static readonly FilesQueue _instance;
        /// <summary>
        /// Static, so the queue belongs to the type and not to the instance.
        /// </summary>
        private static Queue<string> _folders;
        #endregion StaticMembers

        #region StaticContructor
        static FilesQueue()
        {
            _instance = new FilesQueue();
            _folders = new Queue<string>();
        }
        #endregion StaticContructor

        #region StaticProperties
        public static FilesQueue Instance
        {
            get
            {
                return _instance;
            }
        }
        #endregion StaticProperties
    }
}
