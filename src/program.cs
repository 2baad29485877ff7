/*
 * Trains a classifier from a tab-separated file with no header and no quoting, writes the model
 * file, then scores one sample sentence. It prints every label with its score, highest first, to
 * eight decimals.
 */
using System;
using MyMLApp;


string pathTrain = "yelp_labelled.txt";
char separator = '\t';
bool header = false;
bool quoting = false;
string textoPrueba = "The food was not good.";

Console.WriteLine("===== ENTRENAMIENTO DEL MODELO =====");

SentimentModel.Train(
    outputModelPath: "MyModelBeldaren.mbconfig",
    inputDataFilePath: pathTrain,
    separatorChar: separator,
    hasHeader: header,
    allowQuoting: quoting
);

Console.WriteLine("\n===== PREDICCIÓN (INPUT) =====");
Console.WriteLine(textoPrueba);

// Col1 is the label column; the pipeline does not use it as a feature, so its value here does not change the scores.
var input = new SentimentModel.ModelInput()
{
    Col0 = textoPrueba,
    Col1 = 3
};


var resultado = SentimentModel.Predict(input);

Console.WriteLine("\n--- ETIQUETAS COMPLETAS CON SCORE ---");
foreach (var item in SentimentModel.PredictAllLabels(input))
    Console.WriteLine($"Label: {item.Key}, Score: {item.Value:0.00000000}");
