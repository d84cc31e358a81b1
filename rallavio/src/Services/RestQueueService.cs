/*
 * Runs queued asynchronous jobs one at a time and in order on a background loop, retrying the head
 * job until it completes without throwing. AddTask2Queue starts the loop if needed and wakes it.
 * Stop and OnAppSleep end the loop, OnAppResume queues unsubmitted forms for posting, and OnLogout
 * lets the user discard pending jobs before stopping. A ManualResetEvent paces the loop, and a
 * generation counter retires an older loop when Run starts a new one.
 */
using System;
using System.Collections.Generic;
using System.Reflection.PortableExecutable;
using System.Threading;
using System.Threading.Tasks;
using rallavio.data.model;
using rallavio.Util;

using Microsoft.Maui.Controls;

namespace rallavio.Services
{
    public class RestQueueService
    {
        private static RestQueueService _instance;
        /// <summary>
        /// A job stays at the head while it runs and is removed only after it succeeds; every
        /// access goes through a lock on this queue.
        /// </summary>
        private readonly Queue<Func<Task>> _stillPending;
        private readonly ManualResetEvent _event;
        private bool _isRunning;
        /// <summary>
        /// Incremented by each Run; a loop continues only while its captured value is still
        /// current, so an older loop exits once a newer one has started.
        /// </summary>
        private volatile int _generation;
        private Task _loop;

        public static RestQueueService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RestQueueService();
                }
                return _instance;
            }
        }

        protected RestQueueService()
        {
            _event = new ManualResetEvent(false);
            _event.Reset();
            _stillPending = new Queue<Func<Task>>();
        }

        public int QueueCount
        {
            get
            {
                lock (_stillPending) return _stillPending.Count;
            }
        }

        /// <summary>
        /// Does nothing while a loop is marked running. Otherwise the new loop first waits for the
        /// previous loop's task, so it starts running jobs only after the earlier loop has ended,
        /// even right after Stop.
        /// </summary>
        protected void Run()
        {
            if (_isRunning) return;

            int generation = ++_generation;
            var previous = _loop;
            _isRunning = true;
            _loop = Task.Factory.StartNew(() =>
            {
                previous?.Wait();
                while (_isRunning && generation == _generation)
                {
                    while (QueueCount > 0 && _isRunning && generation == _generation)
                    {
                        try
                        {
                            Func<Task> head;
                            lock (_stillPending) head = _stillPending.Peek();
                            // Blocks until the job finishes; if it throws, the catch below
                            // swallows the error and the job stays at the head to be retried.
                            head().Wait();
                            lock (_stillPending)
                            {
                                // Dequeues only if the head is still the same job, since OnLogout
                                // may have cleared the queue while the job ran.
                                if (_stillPending.Count > 0 && _stillPending.Peek() == head)
                                    _stillPending.Dequeue();
                            }
                        } catch (Exception)
                        {
                        }
                        // Pauses up to 10 seconds between jobs unless the event is set by a new
                        // job, Stop or OnLogout. For example, a head job that keeps failing with
                        // nothing else arriving is retried about every 10 seconds plus its own run
                        // time.
                        _event.WaitOne(10000);
                        _event.Reset();
                    }
                    if (!_isRunning || generation != _generation) break;
                    // The queue is empty, so the loop sleeps until the event is set.
                    _event.WaitOne();
                    _event.Reset();
                }
            });
        }

        /// <summary>
        /// Run comes before Enqueue so a loop exists, and the Set afterwards wakes it from either
        /// the idle wait or the 10-second pause.
        /// </summary>
        public void AddTask2Queue(Func<Task> task)
        {
            Run();
            lock (_stillPending) _stillPending.Enqueue(task);
            _event.Set();
        }


        /// <summary>
        /// Skips the reload while a loop is marked running. Otherwise each unsubmitted form becomes
        /// a job that loads its answers and posts them. Because this is async void, callers cannot
        /// await it, and it swallows its own errors.
        /// </summary>
        public async void OnAppResume()
        {
            if (_isRunning) return;

            EvnezaService _evnezaService = AppSessionUtil.getEvnezaService();

            try
            {
                var unSendThings = await _evnezaService.GetFormsWithStatusAsync(FormStatus.unsubmitted);
                if (unSendThings != null)
                {
                    bool hasSendSomething = false;
                    foreach (var form in unSendThings)
                    {
                        hasSendSomething = true;
                        AddTask2Queue(async () =>
                        {
                            var answers = await _evnezaService.GetAllAnswers(form.form_id, form.id.ToString());
                            var result = await _evnezaService.PostAnswers(form.form_id, form.id.ToString(), form.event_id, answers);
                            // Throwing on a false post result keeps the job at the queue head so
                            // it is retried.
                            if (!result)
                            {
                                throw new Exception("Message not sent");
                            }
                        });
                    }

                    if (hasSendSomething)
                    {
                        Run();
                    }
                }                
            } catch(Exception)
            {
            }
        }

        /// <summary>
        /// The loop sees the cleared flag after its current job and the wake-up, then exits;
        /// pending jobs remain queued for the next Run.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            _event.Set();
        }

        public void OnAppSleep()
        {
            Stop();
        }

        /// <summary>
        /// Returns true at once when nothing is pending. Otherwise it wakes the loop, asks the
        /// user, clears the queue only on a true answer and stops the loop either way. The returned
        /// value is the user's answer.
        /// </summary>
        public async Task<bool> OnLogout()
        {
            if (QueueCount == 0) 
                return true;

            _event.Set();

            var action = await App.Navigation.DisplayAlert(MessageUtil.getValue("label.error"),
                                                MessageUtil.getValue("message.stillpendingrequestslost"),
                                                MessageUtil.getValue("label.yes"),
                                                MessageUtil.getValue("label.no"));
            if (action)
            {
                lock (_stillPending) _stillPending.Clear();
            }
            Stop();
            return action;
        }
    }
}
