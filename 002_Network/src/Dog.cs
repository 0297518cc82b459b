/*
 * Another pet kind that adds nothing to PetBase's inherited behavior.
 */
using UnityEngine;

public class Dog : PetBase
{
}
