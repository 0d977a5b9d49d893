namespace gclient {
    /// <summary>
    /// A holder of int constants with no fields or methods. The constants fall into three runs,
    /// each counting up by one from 0 with no gaps, so a name has a fixed number only within its
    /// own run.
    /// </summary>
    internal class my_set {
        /// <summary>
        /// The first run covers 0 to 24, which is 25 consecutive values ending at mult_n.
        /// </summary>
        public const int cach_cleaner = 0;
        public const int caching_enable = 1;
        public const int gzip = 2;
        public const int client_updater = 3;
        public const int use_proxy = 4;
        public const int debug = 5;
        public const int non_image = 6;
        public const int mainpage = 7;
        public const int proxy_adress = 8;
        public const int proxy_port = 9;
        public const int proxy_login = 10;
        public const int proxy_password = 11;
        public const int resource_updater = 12;
        public const int cookies_cleaner = 13;
        public const int use_tray = 14;
        public const int events = 15;
        public const int forum = 16;
        public const int inquisition = 17;
        public const int save_interface = 18;
        public const int library = 19;
        public const int pay = 20;
        public const int orgs = 21;
        public const int use_autologin = 22;
        public const int login_point = 23;
        public const int mult_n = 24;
        /// <summary>
        /// The only constructor is private, so no instance can be made from outside the class. The
        /// constants are read through the type name, as in my_set.gzip.
        /// </summary>
        private my_set() {
        }
        /// <summary>
        /// The second run restarts at 0 and goes to 9. So maximize, cach_cleaner and phys_1 all
        /// equal 0, and the number alone does not show which run it came from.
        /// </summary>
        public const int maximize = 0;
        public const int cache_port = 1;
        public const int use_hot_button = 2;
        public const int pos_x = 3;
        public const int pos_y = 4;
        public const int size_x = 5;
        public const int size_y = 6;
        public const int first = 7;
        public const int id = 8;
        public const int use_plugin = 9;
        /// <summary>
        /// The third run goes from 0 to 35. Here phys_k equals k - 1 and magic_k equals k + 9, so
        /// phys_10 is 9 and magic_1 follows it at 10.
        /// </summary>
        public const int phys_1 = 0;
        public const int phys_2 = 1;
        public const int phys_3 = 2;
        public const int phys_4 = 3;
        public const int phys_5 = 4;
        public const int phys_6 = 5;
        public const int phys_7 = 6;
        public const int phys_8 = 7;
        public const int phys_9 = 8;
        public const int phys_10 = 9;
        public const int magic_1 = 10;
        public const int magic_2 = 11;
        public const int magic_3 = 12;
        public const int magic_4 = 13;
        public const int magic_5 = 14;
        public const int magic_6 = 15;
        public const int magic_7 = 16;
        public const int magic_8 = 17;
        public const int magic_9 = 18;
        public const int magic_10 = 19;
        /// <summary>
        /// The rest of the third run continues without gaps from 20 up to hotkey_refresh at 35.
        /// </summary>
        public const int dusk_low = 20;
        public const int dusk_deep = 21;
        public const int show_quest = 22;
        public const int show_mail = 23;
        public const int show_bag = 24;
        public const int show_reflex = 25;
        public const int show_pay = 26;
        public const int show_actor = 27;
        public const int show_move = 28;
        public const int show_actions = 29;
        public const int target_self = 30;
        public const int send_actions = 31;
        public const int repeat_actions = 32;
        public const int delete_actions = 33;
        public const int clear_actions = 34;
        public const int hotkey_refresh = 35;
    }
}
