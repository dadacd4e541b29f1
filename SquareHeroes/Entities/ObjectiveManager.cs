/*
 * Holds a level's list of objectives and tracks progress against them. CollectArtifact increases
 * the count, refreshes the centred on-screen counter and rechecks every objective. The first time
 * all objectives report complete, AllObjectivesComplete latches true and OnCompleteAction fires.
 * The counter text exists only when the settings include a CollectArtifactsObjective.
 */
namespace SquareHeroes.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Velrovia.Entities;
    using Velrovia;
    using Velrovia.Diagnostics;
    using Microsoft.Xna.Framework.Content;
    using Velrovia.UI;
    using Microsoft.Xna.Framework;

    public class ObjectiveManagerSettings : EntitySettings
    {
        public List<ObjectiveBase> Objectives;
        public string OnCompleteScript;

        public ObjectiveManagerSettings()
        {
            this.EntityClass = "SquareHeroes.Entities.ObjectiveManager, SquareHeroesTypes";
        }

        /// <summary>
        /// Matches the exact runtime type, so a subclass of T is not found; returns the first
        /// match, or null when none is listed.
        /// </summary>
        public T FindObjective<T>()
            where T : ObjectiveBase
        {
            foreach (ObjectiveBase objective in this.Objectives)
            {
                if (objective.GetType() == typeof(T))
                    return objective as T;
            }

            return null;
        }
    }

    public class ObjectiveManager : Entity
    {
        public ObjectiveManagerSettings Settings;
        private CollectArtifactsObjective artifactsObjective;

        public Action OnCompleteAction;

        private Text artifactsText;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            this.Settings = this.CastSettings<ObjectiveManagerSettings>(settings);
        }

        public int ArtifactsCollected { get; private set; }

        public bool AllObjectivesComplete { get; private set; }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            this.artifactsObjective = this.Settings.FindObjective<CollectArtifactsObjective>();

            if (this.artifactsObjective != null)
            {
                // Created once, at initialization; UpdateObjectiveText treats a non-null
                // artifactsObjective as the sign that this text exists.
                artifactsText = this.parentScreen.AddText("Fonts\\MenuFontBold", "", Color.White, new Vector2(0.08f), new Vector2(-0.05f, -0.47f), true);
            }
        }

        private void UpdateObjectiveText()
        {
            if (this.artifactsObjective != null)
            {
                this.artifactsText.ClearBuilder();
                this.artifactsText.AppendNumber(this.ArtifactsCollected);
                this.artifactsText.Append('/');
                this.artifactsText.AppendNumber(this.artifactsObjective.ArtifactsRequired);
                var rect = this.artifactsText.DestRect;
                // Recentre horizontally after each rewrite, because the text width changes with
                // the digit count; for example, screen width 1280 and text width 100 gives X =
                // 590.
                this.artifactsText.Position = new Vector2(this.parentScreen.ParentGame.ScreenWidth / 2 - rect.Width / 2, this.artifactsText.Position.Y);
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Activation resets the count to zero but leaves AllObjectivesComplete as it is, so a
            // manager that has already completed does not fire again.
            this.ArtifactsCollected = 0;
            this.UpdateObjectiveText();
        }

        public void CollectArtifact()
        {
            this.ArtifactsCollected++;
            this.UpdateObjectiveText();
            this.CheckObjectives();
        }

        private void CheckObjectives()
        {
            if (this.AllObjectivesComplete)
                return;

            // Every objective is evaluated with no early exit, and an empty objective list counts
            // as complete.
            bool complete = true;
            for (int i = 0; i < this.Settings.Objectives.Count; i++)
            {
                var objective = this.Settings.Objectives[i];
                complete &= objective.CheckIfComplete(this);
            }

            if (complete)
            {
                this.AllObjectivesComplete = true;
                if(this.OnCompleteAction != null)
                    this.OnCompleteAction();
            }
        }
    }
}
