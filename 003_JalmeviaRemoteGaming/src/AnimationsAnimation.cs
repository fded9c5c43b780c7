using System;
using System.Collections.Generic;

namespace Jalmevia.RemoteGaming
{
	/// <summary>
	/// An animation made of animations. Each Update advances every one of them by one step, in the order
	/// they were added, and drops those that ended; one added during an Update runs in the same Update.
	/// </summary>
	public sealed class AnimationsAnimation
		: IDisposable
	{
		readonly List<IEnumerator<Boolean>> _animations = new List<IEnumerator<Boolean>>();

		public void Add(IEnumerator<Boolean> animation)
		{
			this._animations.Add(animation);
		}

		/// <summary>
		/// Same as Add: every animation runs beside the others.
		/// </summary>
		public void AddAsParallel(IEnumerator<Boolean> animation)
		{
			this.Add(animation);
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
