namespace Homesickness.Launcher.Game {
    // Настройки графики клиента из neuz.ini; значения по умолчанию — как у SaveGame.
    internal sealed class GameSettings {
        public int Width = 1280;
        public int Height = 720;
        public bool Fullscreen;
        public int Texture;
        public int Detail;
        public int Distant;
        public int Shadow;
        public bool Weather = true;
    }
}
