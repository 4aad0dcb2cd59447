/*
 * Runtime state for one enemy or hero placed in the game: each pairs its config with an optional
 * WPF element, a position and per-unit values such as path progress and hit points or an ability
 * cooldown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GalmeLin.APP.PahlevananDefense.Models;

namespace GalmeLin.APP.PahlevananDefense.Engine
{
    public class PahlevanEnemyUnit
    {
        public PahlevanEnemyConfig Config { get; set; } = new();
        public FrameworkElement? Visual { get; set; }
        public Point Position { get; set; }
        public int PathIndex { get; set; }
        public double CurrentHp { get; set; }
        public double MaxHp { get; set; }
    }

    public class PahlevanHeroUnit
    {
        public PahlevanHeroConfig Config { get; set; } = new();
        public FrameworkElement? Visual { get; set; }
        public Point Position { get; set; }
        /// <summary>
        /// Starting at DateTime.MinValue means any comparison with the current time finds the
        /// cooldown already over.
        /// </summary>
        public DateTime CooldownEnd { get; set; } = DateTime.MinValue;
        public Ellipse? RangeCircle { get; set; }
    }
}
