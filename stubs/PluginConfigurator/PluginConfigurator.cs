// Stand-in for the PluginConfigurator library: in-game settings panel tree, headers and fields.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PluginConfig.API
{
    /// <summary>One plug-in's settings panel tree; the host lists them through Registered.</summary>
    public class PluginConfigurator
    {
        private static readonly List<PluginConfigurator> registry = new List<PluginConfigurator>();

        private PluginConfigurator(string displayName, string guid)
        {
            this.displayName = displayName;
            this.guid = guid;
            rootPanel = new ConfigPanel(null, displayName, guid);
        }

        public static IReadOnlyList<PluginConfigurator> Registered => registry;

        public string displayName { get; }
        public string guid { get; }
        public ConfigPanel rootPanel { get; }
        public Sprite image { get; set; }
        public Sprite icon { get; set; }

        public static PluginConfigurator Create(string displayName, string guid)
        {
            var pc = new PluginConfigurator(displayName, guid);
            // 同一进程里重开世界时替换旧的 / a fresh world in the same process replaces the old one
            int i = registry.FindIndex(r => r.guid == guid);
            if (i >= 0) registry[i] = pc;
            else registry.Add(pc);
            return pc;
        }

        /// <summary>Depth-first search of the tree below the root panel (host use).</summary>
        public ConfigField FindField(string guid)
        {
            return Find(rootPanel, guid);
        }

        private static ConfigField Find(ConfigPanel panel, string guid)
        {
            foreach (ConfigField f in panel.Children)
            {
                if (f.guid == guid) return f;
                if (f is ConfigPanel sub)
                {
                    ConfigField hit = Find(sub, guid);
                    if (hit != null) return hit;
                }
            }
            return null;
        }
    }

    /// <summary>Base of every panel item; joins its parent panel's children on creation.</summary>
    public abstract class ConfigField
    {
        protected ConfigField(string displayName, string guid, ConfigPanel parentPanel)
        {
            this.displayName = displayName;
            this.guid = guid;
            this.parentPanel = parentPanel;
            if (parentPanel != null) parentPanel.children.Add(this);
        }

        public string displayName { get; }
        public string guid { get; }
        public ConfigPanel parentPanel { get; }
    }

    /// <summary>A page holding fields and sub-pages in creation order.</summary>
    public class ConfigPanel : ConfigField
    {
        internal readonly List<ConfigField> children = new List<ConfigField>();

        public ConfigPanel(ConfigPanel parentPanel, string panelName, string guid)
            : base(panelName, guid, parentPanel)
        {
        }

        public string buttonText { get; set; }
        public IReadOnlyList<ConfigField> Children => children;
    }
}

namespace PluginConfig.API.Decorators
{
    /// <summary>A text line in a panel.</summary>
    public class ConfigHeader : ConfigField
    {
        public ConfigHeader(ConfigPanel parentPanel, string text) : this(parentPanel, text, 24)
        {
        }

        public ConfigHeader(ConfigPanel parentPanel, string text, int textSize) : base(text, "", parentPanel)
        {
            this.text = text;
            this.textSize = textSize;
        }

        public string text { get; set; }
        public int textSize { get; set; }
        public Color textColor { get; set; } = Color.white;
    }
}

namespace PluginConfig.API.Fields
{
    /// <summary>
    /// 带值控件：代码赋值 value 不触发事件；Edit 模拟玩家改动 / setting value raises nothing; Edit plays a user's edit.
    /// </summary>
    public abstract class ValueField<T> : ConfigField
    {
        protected ValueField(ConfigPanel parentPanel, string displayName, string guid, T defaultValue)
            : base(displayName, guid, parentPanel)
        {
            value = defaultValue;
        }

        public T value { get; set; }
        public event Action<T> postValueChangeEvent;

        public virtual void Edit(T v)
        {
            value = v;
            postValueChangeEvent?.Invoke(value);
        }
    }

    /// <summary>Toggle.</summary>
    public class BoolField : ValueField<bool>
    {
        public BoolField(ConfigPanel parentPanel, string displayName, string guid, bool defaultValue)
            : base(parentPanel, displayName, guid, defaultValue)
        {
        }

        /// <summary>
        /// saveToConfig and createUI are ignored in this stub. In the library they decide whether
        /// the value is saved to the plug-in's config file and whether a control appears in the
        /// panel.
        /// </summary>
        public BoolField(ConfigPanel parentPanel, string displayName, string guid, bool defaultValue, bool saveToConfig, bool createUI)
            : base(parentPanel, displayName, guid, defaultValue)
        {
        }
    }

    /// <summary>Text box.</summary>
    public class StringField : ValueField<string>
    {
        /// <summary>
        /// allowEmptyValues, saveToConfig and createUI are all ignored in this stub. The library
        /// uses them to decide whether an empty entry is accepted, whether the value is saved and
        /// whether a control is shown.
        /// </summary>
        public StringField(ConfigPanel parentPanel, string displayName, string guid, string defaultValue,
            bool allowEmptyValues, bool saveToConfig, bool createUI)
            : base(parentPanel, displayName, guid, defaultValue)
        {
        }
    }

    /// <summary>Color picker.</summary>
    public class ColorField : ValueField<Color>
    {
        public ColorField(ConfigPanel parentPanel, string displayName, string guid, Color defaultValue)
            : base(parentPanel, displayName, guid, defaultValue)
        {
        }
    }

    /// <summary>Slider over fixed bounds; edits are clamped and rounded.</summary>
    public class FloatSliderField : ValueField<float>
    {
        private readonly Tuple<float, float> bounds;
        private readonly int roundDecimalPoints;

        public FloatSliderField(ConfigPanel parentPanel, string displayName, string guid, Tuple<float, float> bounds,
            float defaultValue, int roundDecimalPoints)
            : base(parentPanel, displayName, guid, defaultValue)
        {
            this.bounds = bounds;
            this.roundDecimalPoints = roundDecimalPoints;
        }

        public override void Edit(float v)
        {
            float c = Math.Min(Math.Max(v, bounds.Item1), bounds.Item2);
            base.Edit((float)Math.Round(c, roundDecimalPoints));
        }
    }

    /// <summary>Key picker.</summary>
    public class KeyCodeField : ValueField<KeyCode>
    {
        public KeyCodeField(ConfigPanel parentPanel, string displayName, string guid, KeyCode defaultValue)
            : base(parentPanel, displayName, guid, defaultValue)
        {
        }
    }
}
