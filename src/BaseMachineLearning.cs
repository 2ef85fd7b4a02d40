/*
 * Empty MonoBehaviour: it declares no fields or methods and does nothing.
 */
using UnityEngine;

public class BaseMachineLearning : MonoBehaviour
{

}
