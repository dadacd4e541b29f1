/*
 * Collects the HUD child entities of a game entity, a name text and any number of named value
 * bars, and places them above it on screen. Construction finds the children once and uses
 * reflection to fill the public bar fields whose names match child names. The entity's Killed
 * event hides everything and refills the bars. UpdateOffsets stacks the bars upward from a point
 * above the entity and puts the name above them, and UpdateZoomFactors scales the bars by depth.
 */
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Velrovia.Util;
using Velrovia;
using Velrovia.Entities;
using Velrovia.UI;
using Velrovia.Graphics;
using SquareHeroes.Entities;

namespace SquareHeroes.Hud
{
    public sealed class EntityHudElements
    {
        private const float DEFAULT_ENTITY_HEIGHT = 1.0f;
        private const float DEFAULT_HEIGHT_PROPORTION = 1.2f;
        private const float DEFAULT_BAR_SPACING = 0.275f;

        /// <summary>
        /// Holds every ValueBarImage child, keyed by its entity name; the named bar fields below
        /// point into this same set.
        /// </summary>
        Dictionary<string, ValueBarImage> m_valueBars;

        /// <summary>
        /// Every method checks this for null before use.
        /// </summary>
        public Text NameText = null;
        public ValueBarImage HealthBar = null;
        public ValueBarImage AmmoBar = null;
        public ValueBarImage LootBar = null;

        Vector2 rankTextSizePixels;

        public float EntityHeight { get { return m_entityHeight; } set { m_entityHeight = value; } }

        float m_entityHeight = DEFAULT_ENTITY_HEIGHT;
        float m_heightProportion = DEFAULT_HEIGHT_PROPORTION;
        float m_barSpacing = DEFAULT_BAR_SPACING;

        public EntityHudElements(SquareHeroesEntity entity)
        {
            Initialize(entity);

            entity.Killed += () =>
                {
                    SetVisible(false);
                    ResetToDefaults();
                };
        }

        public void UpdateOffsets(Vector2 position, Camera3D camera)
        {
            // With the defaults (height 1, proportion 1.2, spacing 0.275), the bars sit at world
            // heights 1.2, 1.475 and 1.75 above the position, and with three bars the name sits at
            // 1.2 + 3.5 × 0.275 = 2.1625.
            float topY = m_entityHeight * m_heightProportion;
            int barIndex = 0;
            foreach (var bar in m_valueBars.Values)
            {
                float barOffsetY = topY + barIndex * m_barSpacing;
                var screenPos = camera.Project(new Vector3(position.X, position.Y + barOffsetY, 0.0f), Matrix.Identity);
                // Shifting left by half the zoomed width centres the bar horizontally on the
                // projected point.
                bar.Position = new Vector2(screenPos.X - (bar.ZoomedSize.X * 0.5f), screenPos.Y);
                ++barIndex;
            }

            if (NameText != null)
            {
                // offset by half a bar spacing, so the text can sit between bars and above the first
                float barOffsetY = topY + (barIndex + 0.5f) * m_barSpacing;
                var screenPos = camera.Project(new Vector3(position.X, position.Y + barOffsetY, 0.0f), Matrix.Identity);

                var rect = NameText.DestRect;
                // The name is centred on the projected point both ways, and rankTextSizePixels
                // widens the width used for horizontal centring.
                var x = screenPos.X - (rect.Width + rankTextSizePixels.X) * 0.5f;
                var y = screenPos.Y - rect.Height * 0.5f;

                NameText.Position = new Vector2(x, y);
            }   
        }

        public void UpdateZoomFactors(float nearDepth, float targetZ)
        {
            // For example, a near depth of 10 and a target depth of 20 give a zoom factor of 0.5.
            var zoomFactor = nearDepth / targetZ;

            foreach (var bar in m_valueBars.Values)
            {
                bar.ZoomFactor = zoomFactor;
            }
        }

        public void SetValue(string name, float maxValue, float currentValue)
        {
            // The Dictionary indexer throws KeyNotFoundException if no bar with that name was
            // found at construction.
            m_valueBars[name].SetAmount(maxValue, currentValue);
        }

        public void SetVisible(bool visible)
        {
            if (NameText != null)
            {
                NameText.IsVisible = visible;
            }

            foreach (var bar in m_valueBars.Values)
            {
                bar.IsVisible = visible;
            }
        }

        public void ForceShow()
        {
            foreach (var bar in m_valueBars.Values)
            {
                bar.ForceShow();
            }
        }

        public void ResetToDefaults()
        {
            foreach (var bar in m_valueBars.Values)
            {
                bar.Amount = 1.0f;
            }   
        }

        public void Activate(GameScreen parentScreen)
        {
            if (NameText != null)
            {
                NameText.Activate(parentScreen);
            }

            foreach (var bar in m_valueBars.Values)
            {
                bar.Activate(parentScreen);
            }

            SetVisible(true);
        }

        public void Deactivate()
        {
            if (NameText != null)
            {
                NameText.Deactivate();
            }

            foreach (var bar in m_valueBars.Values)
            {
                bar.Deactivate();
            }
        }

        private void Initialize(SquareHeroesEntity entity)
        {
            NameText = entity.GetChildByName<Text>("NameText", false);

            m_valueBars = new Dictionary<string,ValueBarImage>();
            foreach (var item in entity.Children.Where((c) => { return c is ValueBarImage; }))
            {
                m_valueBars[item.Name] = item as ValueBarImage;
            }

            // Uses reflection over this type's public fields: each ValueBarImage field (HealthBar,
            // AmmoBar, LootBar) is set to the bar whose child name matches the field name, and
            // stays null when none does.
            var fields = GetType().GetFields();
            foreach (var field in fields)
            {
                if (field.FieldType == typeof (ValueBarImage))
                {
                    if (m_valueBars.ContainsKey(field.Name))
                    {
                        field.SetValue(this, m_valueBars[field.Name]);
                    }
                }
            }
        }
    }
}
