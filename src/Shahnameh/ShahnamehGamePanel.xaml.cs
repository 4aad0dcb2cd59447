/*
 * Hosts the game's screens and switches between the character picker and a gameplay view, keeping
 * at most one of them alive at a time. Loading the panel shows the picker; choosing a hero builds
 * a gameplay view for it, and when that game ends the picker is rebuilt, so the loop repeats. Each
 * switch first detaches handlers from the previous view and stops any running game.
 */
using GalmeLin.APP.Services;
using GalmeLin.APP.Shahnameh.Engine;
using GalmeLin.APP.Shahnameh.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalmeLin.APP.Shahnameh
{
    public partial class ShahnamehGamePanel : UserControl
    {
        /// <summary>
        /// Guards against `Loaded` and `Unloaded` running their work twice in a row, since WPF can
        /// raise either more than once.
        /// </summary>
        private bool _isRunning;

        private ShahnamehCharacterSelect? _characterSelect;
        private ShahnamehGamePlay? _gamePlay;

        public ShahnamehGamePanel()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isRunning) return;
            _isRunning = true;
            ShowCharacterSelect();
            AppLogger.Info("[SHAHNAMEH] Game panel loaded", "GAME");
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_isRunning) return;
            _isRunning = false;
            // Only stops the game; the view and its handlers stay until the next `DestroyAll`.
            _gamePlay?.StopGame();
            AppLogger.Info("[SHAHNAMEH] Game panel unloaded", "GAME");
        }

        /// <summary>
        /// Rebuilds the picker without checking or setting `_isRunning`.
        /// </summary>
        public void StartGame()
        {
            ShowCharacterSelect();
        }

        public void StopGame()
        {
            _isRunning = false;
            DestroyAll();
        }

        private void ShowCharacterSelect()
        {
            try
            {
                // Old views are torn down first so an earlier picker or game cannot raise events
                // into this panel.
                DestroyAll();
                _characterSelect = new ShahnamehCharacterSelect();
                _characterSelect.CharacterChosen += OnCharacterChosen;

                // Add to panel (preserve RootGrid)
                if (Content is System.Windows.Controls.Grid grid)
                {
                    // When the content is a grid, all of its children are removed, so only the new
                    // view remains inside it.
                    grid.Children.Clear();
                    grid.Children.Add(_characterSelect);
                }
                else
                {
                    Content = _characterSelect;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("[SHAHNAMEH] ShowCharacterSelect failed: " + ex.Message, "GAME", ex);
            }
        }

        private void ShowGamePlay(ShahnamehCharacter character)
        {
            try
            {
                DestroyAll();
                _gamePlay = new ShahnamehGamePlay(character);
                _gamePlay.GameEnded += OnGameEnded;

                // Add to panel (preserve RootGrid)
                if (Content is System.Windows.Controls.Grid grid)
                {
                    grid.Children.Clear();
                    grid.Children.Add(_gamePlay);
                }
                else
                {
                    Content = _gamePlay;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("[SHAHNAMEH] ShowGamePlay failed: " + ex.Message, "GAME", ex);
            }
        }

        /// <summary>
        /// Removing the handlers before dropping the references means a stopped game that still
        /// raises `GameEnded` cannot switch screens.
        /// </summary>
        private void DestroyAll()
        {
            if (_characterSelect != null)
            {
                try { _characterSelect.CharacterChosen -= OnCharacterChosen; } catch { }
                _characterSelect = null;
            }
            if (_gamePlay != null)
            {
                try
                {
                    _gamePlay.GameEnded -= OnGameEnded;
                    _gamePlay.StopGame();
                }
                catch { }
                _gamePlay = null;
            }
        }

        private void OnCharacterChosen(ShahnamehCharacter character)
        {
            try
            {
                var cfg = ShahnamehCharacterRegistry.Get(character);
                AppLogger.Info($"[SHAHNAMEH] Starting game with {cfg.NameFa}", "GAME");
                ShowGamePlay(character);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[SHAHNAMEH] OnCharacterChosen failed: " + ex.Message, "GAME", ex);
            }
        }

        private void OnGameEnded(ShahnamehGameResult result)
        {
            try
            {
                AppLogger.Info($"[SHAHNAMEH] Game ended: Victory={result.Victory}, Score={result.FinalScore}", "GAME");
                // Rebuilding the picker also reloads the profile, so its stats text reflects any
                // saved changes.
                ShowCharacterSelect();
            }
            catch (Exception ex)
            {
                AppLogger.Error("[SHAHNAMEH] OnGameEnded failed: " + ex.Message, "GAME", ex);
            }
        }
    }
}
