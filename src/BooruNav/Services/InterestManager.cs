/*
 * Keeps a lock-guarded list of callbacks, each returning the images something currently needs, and
 * uses their combined results to decide which images keep BitmapEnabled set. A null result from
 * any callback counts as an empty set, and matching relies on BasicImageData's equality.
 */
using DalbeNia.Booru.Models;
using System.Collections.Generic;
using System.Linq;

namespace BooruNav.Services
{
    internal class InterestManager
    {
        internal delegate IEnumerable<BasicImageData> HasInterestTest();
        private List<HasInterestTest> interests = new List<HasInterestTest>();

        internal void AddInterestTest(HasInterestTest interestTest)
        {
            lock (interests)
            {
                interests.Add(interestTest);
            }
        }

        internal void RemoveInterestTest(HasInterestTest interestTest) {
            lock (interests)
            {
                interests.Remove(interestTest);
            }
        }

        internal bool ThereIsInterestIn(BasicImageData basicImageData)
        {
            lock (interests)
            {
                foreach (var interestTest in interests)
                {
                    // Stops at the first callback whose result contains the image, so later
                    // callbacks are not invoked.
                    if ((interestTest() ?? Enumerable.Empty<BasicImageData>()).Contains(basicImageData))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// As an iterator, the lock is taken only when enumeration starts and is held across yields
        /// until enumeration finishes or is disposed.
        /// </summary>
        internal IEnumerable<BasicImageData> GetAllImagesWithInterestIn()
        {
            lock (interests)
            {
                foreach (var interestTest in interests)
                {
                    foreach (var item in (interestTest() ?? Enumerable.Empty<BasicImageData>()))
                    {
                        yield return item;
                    }
                }
            }
        }

        internal void UpdateEnabledBasedOnInterests(IEnumerable<BasicImageData> allImagesToUpdate)
        {
            if (allImagesToUpdate is null) return;
            // Count() enumerates the whole input once just to detect an empty sequence.
            if (allImagesToUpdate.Count() == 0) return;
            // This sequence is lazy, so each Contains below reruns every callback under the lock;
            // an item failing the first check triggers a second full pass.
            var allImages = this.GetAllImagesWithInterestIn();
            foreach (var item in allImagesToUpdate)
            {
                if (allImages.Contains(item) && item.BitmapEnabled is false)
                {
                    item.BitmapEnabled = true;
                }
                else if (!allImages.Contains(item) && item.BitmapEnabled is true)
                {
                    item.BitmapEnabled = false;
                }
            }
        }
    }
}
