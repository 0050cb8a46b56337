/*
 * Runs an action once the chosen mouse button (left by default) has been pressed a target number
 * of times on the element. It counts the presses itself, so the allowed gap between presses and
 * the allowed pointer movement can be configured. Every constructor goes through Init, which
 * stores the configuration, clears the sequence state and adds an activation filter that accepts
 * single clicks. OnMouseDown then advances, restarts or completes the sequence using the time and
 * position of the previous press. It stops propagation only for the press that fires the action.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;


namespace CALRERA.WindowFramework.Manipulators
{
    public class ClickActivatorConfigurable : MouseManipulator
    {
        /// <summary>
        /// Compared against a squared distance, so no square root is taken; the 6 pixel default
        /// becomes 36.
        /// </summary>
        private float _maxMoveDistanceSqr = 6f * 6f; // Squared for efficiency
        private float _maxClickDelay = 0.35f;
        
        // State
        private int _currentClickCount = 0;
        /// <summary>
        /// A value of -1 with a count of zero means no sequence is in progress.
        /// </summary>
        private double _lastClickTimestamp = -1;
        private Vector2 _lastClickPosition = Vector2.zero;
        
        // Configuration
        private int _targetClickCount = 1;
        private Action _action;

        public ClickActivatorConfigurable(Action action = null)
        {
            Init(1, MouseButton.LeftMouse, action);
        }
        
        public ClickActivatorConfigurable(int clickCount, Action action)
        {
            Init(clickCount, MouseButton.LeftMouse, action);
            
        }
        
        public ClickActivatorConfigurable(int clickCount, MouseButton button, Action action)
        {
            Init(clickCount, button, action);
        }
        
        public ClickActivatorConfigurable(int clickCount, MouseButton button, Action action, float maxClickDelay, float maxMoveDistance = 6f)
        {
            Init(clickCount, button, action, maxClickDelay, maxMoveDistance);
        }

        /// <summary>
        /// The defaults match the field initializers, so the shorter constructors keep a 0.35
        /// second delay and a 6 pixel radius.
        /// </summary>
        private void Init(int clickCount, MouseButton button, Action action, float maxClickDelay = 0.35f, float maxMoveDistance = 6f)
        {
            _action = action;
            _targetClickCount = clickCount;
            _maxClickDelay = maxClickDelay;
            _maxMoveDistanceSqr = maxMoveDistance * maxMoveDistance;
            _currentClickCount = 0;
            _lastClickTimestamp = -1;
            
            activators.Add(new ManipulatorActivationFilter 
            { 
                button = button, 
                clickCount = 1 // We filter clicks manually to support custom max delays
            });
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<MouseDownEvent>(OnMouseDown);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<MouseDownEvent>(OnMouseDown);
        }

        private void OnMouseDown(MouseDownEvent evt)
        {
            if (!CanStartManipulation(evt)) return;
            
            // Fast path: If target is 1, execute immediately
            if (_targetClickCount <= 1)
            {
                // A target of zero or less is treated like 1: every accepted press fires, and the
                // timing state is left untouched.
                _action?.Invoke();
                evt.StopPropagation();
                return;
            }

            // Real time since startup ignores Time.timeScale, so a paused game does not stretch
            // the allowed delay.
            double now = Time.realtimeSinceStartupAsDouble;
            Vector2 pos = evt.mousePosition;
            
            // Check timing/distance for multi-click sequence
            if (_currentClickCount > 0)
            {
                double timeDiff = now - _lastClickTimestamp;
                float distSqr = (pos - _lastClickPosition).sqrMagnitude;
                
                // Example with the defaults: a second press 0.2 s later and 4 px away gives 16 ≤
                // 36, so the count becomes 2. A press 0.5 s later starts over at 1.
                if (timeDiff <= _maxClickDelay && distSqr <= _maxMoveDistanceSqr)
                {
                    _currentClickCount++;
                }
                else
                {
                    // Timeout or moved too much, reset and start new sequence
                    _currentClickCount = 1;
                }
            }
            else
            {
                _currentClickCount = 1;
            }
            
            // These are stored even on the completing press, but the completion branch clears the
            // timestamp straight away.
            _lastClickTimestamp = now;
            _lastClickPosition = pos;

            if (_currentClickCount >= _targetClickCount)
            {
                // The count is reset before the action runs, so with a target of 3 a fourth press
                // starts a new sequence instead of firing again.
                _currentClickCount = 0;
                _lastClickTimestamp = -1; // Reset
                _action?.Invoke();
                evt.StopPropagation();
            }
        }
    }
}
