using System;
using System.Collections.Generic;

namespace Jalmevia.RemoteGaming
{
	/// <summary>
	/// An animation made of animations. Each Update advances every one of them by one step, in the order
	/// they were added, and drops those that ended.
	/// </summary>
	public sealed class AnimationsAnimation
		: IDisposable
	{
		readonly List<IEnumerator<Boolean>> _animations = new List<IEnumerator<Boolean>>();

		/// <summary>
		/// Starts the animation at once: its first step runs now, the next ones with each Update.
		/// </summary>
		public void Add(IEnumerator<Boolean> animation)
		{
			if (animation.MoveNext())
				this._animations.Add(animation);
			else
				animation.Dispose();
		}

		/// <summary>
		/// Adds an animation whose first step runs with the next Update, or with the current one when
		/// called from an animation.
		/// </summary>
		public void AddAsParallel(IEnumerator<Boolean> animation)
		{
			this._animations.Add(animation);
		}

		/// <summary>
		/// Returns false once no animation is left.
		/// </summary>
		public Boolean Update()
		{
			for (Int32 i = 0; i < this._animations.Count; )
			{
				IEnumerator<Boolean> animation = this._animations[i];
				if (animation.MoveNext())
					i++;
				else
				{
					this._animations.RemoveAt(i);
					animation.Dispose();
				}
			}
			return this._animations.Count > 0;
		}

		public void Dispose()
		{
			foreach (IEnumerator<Boolean> animation in this._animations)
				animation.Dispose();
			this._animations.Clear();
		}
	}
}
