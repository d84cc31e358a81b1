/*
 * Tracks progress values by key and keeps TotalProgress as their mean, recomputed under a lock on
 * each Update; OnProgressUpdate fires after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace rallavio.IClasses
{
    public class ProgressDictonary: Dictionary<string, float>
    {
        object lockMe = new object();
        public Action OnProgressUpdate { get; set; }

        public void Update(string key, float value)
        {
            lock (lockMe)
            {
                if (this.ContainsKey(key))
                {
                    this[key] = value;
                }

                else
                {
                    this.Add(key, value);
                }

                // The 0.1 factors cancel, leaving the plain mean: values 0.5 and 1.0 give 0.75.
                TotalProgress = this.Values.Sum() * 0.1f / (this.Values.Count * 0.1f);
            }

            OnProgressUpdate?.Invoke();
        }

        public float TotalProgress { get; protected set; }


    }
}
