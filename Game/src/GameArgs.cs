using System;

namespace GameLauncher
{
    // Tham so Game.exe: nhu nut CHOI cua launcher truyen (--account --slot --ver --filelist
    // --resconfig), them --web de doi dia chi may chu.
    internal sealed class GameArgs
    {
        public string Account = "";
        public int Slot = 1;
        public string Ver = "37";
        public string FileList = "f7084949d9e7e2159da4e4a75cc14a37.xml";
        public string ResConfig = "resConfig.cub";
        public string Web;
        /// <summary>
        /// Unique to this game process; sent with each ticket request.
        /// </summary>
        public readonly string Instance = Guid.NewGuid().ToString("N");

        public static GameArgs Parse(string[] argv)
        {
            GameArgs a = new GameArgs();
            for (int i = 0; i + 1 < argv.Length; i++)
            {
                string v = argv[i + 1];
                switch (argv[i])
                {
                    case "--account": a.Account = v; break;
                    case "--slot": int.TryParse(v, out a.Slot); break;
                    case "--ver": a.Ver = v; break;
                    case "--filelist": a.FileList = v; break;
                    case "--resconfig": a.ResConfig = v; break;
                    case "--web": a.Web = v; break;
                    default: continue;
                }
                i++;
            }
            return a;
        }
    }
}
