/*
 * Stores the settings for an axis-aligned rectangular enemy spawn zone, held as Min and Max
 * corners, and exposes that rectangle to editors as a four-vertex polygon. The EditableVerts
 * getter rebuilds a shared vertex list from the corners in a fixed order. The setter maps an
 * edited list back onto Min and Max: it moves one corner when exactly one vertex changed, and
 * otherwise refits the box around all four vertices. The optional rate fields keep their
 * constructor defaults when content omits them.
 */
namespace SquareHeroes.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Velrovia.Entities;
    using Velrovia;
    using Velrovia.Diagnostics;
    using Velrovia.Util;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;

    public class EnemySpawnZoneSettings : EntitySettings, IEditablePolygon
    {
        public string EnemyPoolName;
        public int EnemyCount;
        public float EnemiesPerSecond;

        [ContentSerializer(Optional = true)]
        public float EnemiesPerSecondMaxExtra;

        [ContentSerializer(Optional = true)]
        public double EnemiesPerSecondMaxTime;

        [ContentSerializer(Optional = true)]
        public Faction Faction;

        [ContentSerializer(Optional = true)]
        public List<GameMode> OnlyForModes;

        public Vector2 Min;
        public Vector2 Max;

        public EnemySpawnZoneSettings()
        {
            this.EntityClass = "SquareHeroes.Entities.EnemySpawnZone, SquareHeroesTypes";
            this.EnemyCount = 0;
            this.EnemiesPerSecond = 1;
            this.EnemiesPerSecondMaxExtra = 0;
            this.EnemiesPerSecondMaxTime = 0;
        }

        /// <summary>
        /// Corner order is Min, (Min.X, Max.Y), Max, (Max.X, Min.Y), so neighbouring ids share one
        /// coordinate; SetCorner and EditableVerts use the same order.
        /// </summary>
        Vector2 GetCorner(int cornerId)
        {
            switch(cornerId)
            {
                case 0:
                    return this.Min;
                case 1:
                    return new Vector2(this.Min.X, this.Max.Y);
                case 2:
                    return this.Max;
                case 3:
                    return new Vector2(this.Max.X, this.Min.Y);
                default:
                    throw new ArgumentException("Only 4 corners supported", "cornerId");
            }
        }

        /// <summary>
        /// Writing corner 1 or 3 moves one component of Min and one of Max, so the rectangle stays
        /// axis-aligned; ids outside 0 to 3 do nothing here, unlike GetCorner, which throws.
        /// </summary>
        void SetCorner(int cornerId, Vector2 val)
        {
            switch(cornerId)
            {
                case 0:
                    this.Min = val;
                    break;
                case 1:
                    this.Min.X = val.X;
                    this.Max.Y = val.Y;
                    break;
                case 2:
                    this.Max = val;
                    break;
                case 3:
                    this.Max.X = val.X;
                    this.Min.Y = val.Y;
                    break;
            }
        }

        /// <summary>
        /// Reused on every get, so callers receive the same list instance and the next read
        /// overwrites its contents.
        /// </summary>
        private List<Vector2> verts = new List<Vector2>(4);
        [ContentSerializerIgnore]
        public List<Vector2> EditableVerts
        {
            get
            {
                this.verts.Clear();
                for(int i = 0; i < 4; i++)
                {
                    this.verts.Add(this.GetCorner(i));
                }
                return this.verts;
            }
            set
            {
                if (this.verts.Count == 0)
                    this.verts = this.EditableVerts;

                if (value.Count < 4)
                    return;

                // Example: dragging only vertex 2 from (4,4) to (6,5) gives changeCount 1, so only
                // Max becomes (6,5), and corners 1 and 3 follow from it on the next read.
                int changedCorner = -1;
                int changeCount = 0;
                for (int i = 0; i < 4; i++)
                {
                    if (value[i] != this.GetCorner(i))
                    {
                        changedCorner = i;
                        changeCount++;
                    }
                }

                if (changeCount == 1)
                {
                    this.SetCorner(changedCorner, value[changedCorner]);
                }
                else
                {
                    // Starting from inverted extremes lets the first vertex set both bounds, so
                    // the box becomes the tightest fit around vertices 0 to 3 in any order; extra
                    // vertices past index 3 are ignored.
                    this.Max = Vector2.One * float.MinValue;
                    this.Min = Vector2.One * float.MaxValue;

                    for (int i = 0; i < 4; i++)
                    {
                        Vector2 v = value[i];
                        Vector2.Max(ref this.Max, ref v, out this.Max);
                        Vector2.Min(ref this.Min, ref v, out this.Min);
                    }
                }
            }
        }

        public bool IsEditablePolygon
        {
            get { return true; }
        }
    }
}
