/*
 * Shows recent heading and message lines in a fixed set of Text slots. The queue holds one
 * reusable item per slot, and DisplayText takes the oldest item, moves it to the back and
 * overwrites it. UpdateTextItems walks the queue oldest first while counting the slots down from
 * the last one, so the newest line lands in slot 0. A line is shown while it is younger than
 * textLife or while the full queue is forced visible, and Update reruns this every 1.05 seconds so
 * that lines expire.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Velrovia.Entities;
using Velrovia.Util;
using Velrovia.UI;
using System.Text;

namespace SquareHeroes.Menu
{
	public class TextQueue : Entity
	{
		public static readonly int MAX_HEADER_LENGTH = 15;
		public static readonly int MAX_MESSAGE_LENGTH = 60;

		class TextQueueItem
		{
			public double TimeAdded;
			public StringBuilder Heading = new StringBuilder();
			public Color HeadingColour;
			public StringBuilder Message = new StringBuilder();
			public Color MessageColour;
		}

		Queue<TextQueueItem> itemsQueue;
		
		List<Text> textHeadings;
		List<Text> textMessages;
		SimpleTimer updateTimer = new SimpleTimer(UPDATE_PERIOD);
		double textLife;

		bool showAll;
		public bool IsFullQueueVisible
		{
			get
			{
				return showAll;
			}
			set
			{
				if(this.showAll != value)
				{
					this.showAll = value;
					UpdateTextItems();
				}
			}
		}




		const float UPDATE_PERIOD = 1.05f;

		/// <summary>
		/// Both lists must have the same length: the queue is sized from the headings, and
		/// UpdateTextItems indexes both lists counting down from the message count.
		/// </summary>
		public TextQueue(List<Text> textHeadings, List<Text> textMessages, float textLife)
		{
			this.textHeadings = textHeadings;
			this.textMessages = textMessages;
			this.textLife = textLife;

			itemsQueue = new Queue<TextQueueItem>(textHeadings.Count);

			for(int i=0;i<textHeadings.Count;i++)
			{
				itemsQueue.Enqueue(new TextQueueItem());
			}
		}

		public void DisplayText(string heading, StringBuilder message, Color headingColor, Color messageColor)
		{
			TextQueueItem item = this.itemsQueue.Dequeue();
			itemsQueue.Enqueue(item);

			item.TimeAdded = parentScreen.TotalTime;

			item.Heading.Clear();

			if(heading != null)
			{
				item.Heading.Append(heading);

				if(item.Heading.Length > 0)
				{
					item.Heading.Append(": ");
				}

				item.HeadingColour = headingColor;
			}

			item.Message.Clear();	
			item.Message.Append(message);
			item.MessageColour = messageColor;

			UpdateTextItems();
		}
		
		public void Clear()
		{
			foreach(TextQueueItem item in itemsQueue)
			{
				// MinValue makes every item count as expired.
				item.TimeAdded = double.MinValue;
				item.Heading.Clear();
				item.Message.Clear();
			}
			
			UpdateTextItems();
		}

		public void FastFowardTextItems(double seconds)
		{
			foreach(TextQueueItem item in itemsQueue)
			{
				item.TimeAdded -= seconds;
			}

			// Advancing the timer by a full interval makes the next Update refresh visibility.
			this.updateTimer.Update(this.updateTimer.Interval);
		}

		public void UpdateTextItems()
		{
			int j=this.textMessages.Count-1;
			foreach(TextQueueItem item in itemsQueue)
			{
				Text textMessage = textMessages[j];
				Text textHeading = textHeadings[j];

				// With a textLife of 5, a line added at time 10 stays visible until TotalTime
				// reaches 15, where 15 > 15 fails.
				bool isVisible = this.showAll || item.TimeAdded + this.textLife > this.parentScreen.TotalTime;
				textMessage.IsVisible = isVisible;
				textHeading.IsVisible = isVisible;

				if(isVisible)
				{
					textHeading.ClearBuilder();
					textHeading.Append(item.Heading);
					textHeading.Tint = item.HeadingColour;

					textMessage.ClearBuilder();
					textMessage.Append(item.Message);
					textMessage.Tint = item.MessageColour;

					// Puts the message just right of the heading's drawn width, which is divided
					// by the screen height to match the units of Settings.Position.
					textMessage.Settings.Position = textHeading.Settings.Position + new Vector2((float)textHeading.DestRectWidth/(float)parentScreen.ParentGame.ScreenHeight, 0);
					textMessage.SetPositionFromScreenCoords(textMessage.Settings.Position);
				}

				j--;
			}
		}
		
		public override void Update(float dt)
		{
			base.Update (dt);
			
			updateTimer.Update(dt);

			if(updateTimer.Ready)
			{
				UpdateTextItems();
				updateTimer.Reset();
			}
		}
	}
}
