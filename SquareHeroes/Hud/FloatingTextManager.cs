/*
 * Keeps a pool of floating text entities for each of three kinds, kill counts, XP and gnome
 * counts, and shows them at world positions. Each pool is a CacheQueue built with a capacity of 5
 * and a factory that makes text through the screen. A text that deactivates at the end of its life
 * goes back into the pool for its type. The Show methods fetch a text, fill in its count, life
 * span and falloff, and spawn it, returning false when the pool yields nothing.
 */
using System;
using System.Collections.Generic;
using Velrovia;
using Velrovia.Entities;
using Velrovia.UI;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Velrovia.Graphics;
using Velrovia.IO;

namespace SquareHeroes.Hud
{
    public sealed class FloatingTextManager
    {
        private Dictionary<Type, CacheQueue<Text>> m_textPools;
        private GameScreen m_screen;

        public FloatingTextManager(GameScreen screen)
        {
            m_screen = screen;

            m_textPools = new Dictionary<Type, CacheQueue<Text>>();

            InitializePool<KillText>(5, "Fonts\\MenuFontBold", 0.065f, "SquareHeroes.Hud.KillText, SquareHeroesTypes");
            InitializePool<XpText>(5, "Fonts\\MenuFontBold", 0.05f, "SquareHeroes.Hud.XpText, SquareHeroesTypes");
            InitializePool<GnomeText>(5, "Fonts\\MenuFontBold", 0.065f, "SquareHeroes.Hud.GnomeText, SquareHeroesTypes");
        }

        private void InitializePool<T>(int maxActive, string fontName, float fontHeight, string className)
            where T : Text
        {
            var type = typeof(T);
            // The factory passes className to AddText so the screen creates the matching subclass,
            // which is then cast to T; the text is made active but hidden.
            m_textPools[type] = new CacheQueue<Text>(maxActive, () =>
            {
                // create text through velrovia, preferred way of doing things
                var text = (T)m_screen.AddText(
                    fontName,
                    "",
                    Color.White,
                    new Vector2(fontHeight),
                    Vector2.Zero,
                    Vector2.Zero,
                    HorizontalAlignment.Center,
                    isActive: true,
                    isVisible: false,
                    entityClass: className);

                // hook up deactivation event for insertion back into cache queue
                text.Deactivated += OnTextDeactivated;

                return text;
            });
        }

        private void OnTextDeactivated(Entity text)
        {
            // The runtime type selects the pool, so it must equal one of the three registered
            // types.
            var type = text.GetType();
            m_textPools[type].Insert((Text)text);
        }

        public bool ShowKillText(int count, Vector2 worldPosition, Color tint, float lifeSpan)
        {
            var text = (KillText)m_textPools[typeof(KillText)].Fetch();

            // A null fetch means the pool has nothing to give, so nothing is shown.
            if (text == null)
            {
                return false;
            }

            text.Count = count;
            text.LifeSpan = lifeSpan;
            text.VelocityFalloff = 0.5f;
            // Negative Y moves the text up the screen by one unit per frame before falloff; XP
            // text rises at half this speed.
            var velocity = new Vector2(0.0f, -1.0f);
            text.SpawnAt(worldPosition, velocity, tint);

            return true;
        }

        public bool ShowXpText(int xp, Vector2 worldPosition, Color tint, float lifeSpan)
        {
            var text = (XpText)m_textPools[typeof(XpText)].Fetch();

            if (text == null)
            {
                return false;
            }

            text.Count = xp;
            text.LifeSpan = lifeSpan;
            text.VelocityFalloff = 0.5f;
            var velocity = new Vector2(0.0f, -0.5f);
            text.SpawnAt(worldPosition, velocity, tint);

            return true;
        }

        public bool ShowGnomesText(int count, Vector2 worldPosition, Color tint, float lifeSpan)
        {
            var text = (GnomeText)m_textPools[typeof(GnomeText)].Fetch();

            if (text == null)
            {
                return false;
            }

            text.Count = count;
            text.LifeSpan = lifeSpan;
            text.VelocityFalloff = 0.5f;
            var velocity = new Vector2(0.0f, -1.0f);
            text.SpawnAt(worldPosition, velocity, tint);

            return true;
        }
    }
}
