/*
 * Trains and saves a classifier from the same tab-separated data, then prints the sample sentence
 * and each label's score in descending order.
 */
using System;
using MyMLApp;


string pathTrain = "yelp_labelled.txt";
char separator = '\t';
bool header = false;
bool quoting = false;

Console.WriteLine("===== ENTRENAMIENTO DEL MODELO =====");

SentimentModel.Train(
    outputModelPath: "MyModelBeldaren.mbconfig",
    inputDataFilePath: pathTrain,
    separatorChar: separator,
    hasHeader: header,
    allowQuoting: quoting
);

string textoPrueba = "The food was not good.";
Console.WriteLine("\n===== PREDICCIÓN (INPUT) =====");
Console.WriteLine(textoPrueba);

// The pipeline concatenates col1 into Features, so the prediction input sets a value for it
// alongside the text.
var input = new SentimentModel.ModelInput()
{
    Col0 = textoPrueba,
    Col1 = 3
};


var resultado = SentimentModel.Predict(input);

Console.WriteLine("\n--- ETIQUETAS COMPLETAS CON SCORE ---");
foreach (var item in SentimentModel.PredictAllLabels(input))
    Console.WriteLine($"Label: {item.Key}, Score: {item.Value:0.00000000}");
